/*
 * Builds a balance sheet and an income statement in AOP form from general-ledger postings for a
 * chosen period. Generiraj runs one grouped SQL query over dbo.GlavnaKnjiga and turns its
 * per-konto balances into dictionaries. It passes them, with one of the two static AOP maps, to
 * GenerirajTabelu, which sums leaf positions by konto prefix range and then rolls them up into
 * group and result rows. The tables are bound to the two grids, styled by FormatGrid, and their
 * key totals are shown by AzurirajSummary. The export buttons hand the bound tables to
 * ExportHelper and refuse to run until a report has been generated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Bilans stanja (AOP obrazac) i Bilans uspjeha
    /// </summary>
    public class FrmFinaIzvjestaj : Form
    {
        /// <summary>
        /// The year selector only drives the two date pickers through PostaviPeriod; the query
        /// itself filters by the picker dates, not by the year.
        /// </summary>
        private NumericUpDown numGodina;
        private DateTimePicker dtpOd, dtpDo;
        private TabControl tabMain;
        private DataGridView gridStanje, gridUspjeh;
        private Label lblStatus;
        private Panel pnlSummary;

        // AOP MAPA
        private static readonly List<AopPozicija> _mapaBilansStanja = new List<AopPozicija>()
        {
            // AKTIVA
            new AopPozicija(  1, "A. DUGOTRAJNA IMOVINA (002+013+022+025+034)",    null,null,"D",true),
            new AopPozicija(  2, "I. Nematerijalna imovina (003 do 012)",           null,null,"D",true),
            new AopPozicija(  3, "  1. Osnivački troškovi",                         "0130","0199","D"),
            new AopPozicija(  4, "  2. Izdaci za razvoj",                           "0100","0109","D"),
            new AopPozicija(  5, "  3. Patenti, licence i sl.",                     "0110","0119","D"),
            new AopPozicija(  6, "  4. Goodwill",                                   "0120","0129","D"),
            new AopPozicija( 13, "II. Materijalna imovina (014 do 021)",            null,null,"D",true),
            new AopPozicija( 14, "  1. Zemljišta i šume",                           "0200","0209","D"),
            new AopPozicija( 15, "  2. Građevinski objekti",                        "0210","0219","D"),
            new AopPozicija( 16, "  3. Postrojenja i oprema",                       "0220","0229","D"),
            new AopPozicija( 17, "  4. Alat i inventar",                            "0230","0499","D"),
            new AopPozicija( 22, "III. Dugotrajna fin. imovina (023+024)",          null,null,"D",true),
            new AopPozicija( 23, "  1. Učešća u kapitalu",                          "0500","0519","D"),
            new AopPozicija( 24, "  2. Dugoročni plasmani",                         "0520","0999","D"),
            new AopPozicija( 35, "B. KRATKOTRAJNA IMOVINA (036+045+054+057)",       null,null,"D",true),
            new AopPozicija( 36, "I. Zalihe (037 do 044)",                          null,null,"D",true),
            new AopPozicija( 37, "  1. Sirovine i materijal",                       "1000","1099","D"),
            new AopPozicija( 38, "  2. Nedovršena prozvodnja",                      "1100","1199","D"),
            new AopPozicija( 39, "  3. Gotovi proizvodi",                           "1200","1299","D"),
            new AopPozicija( 40, "  4. Roba",                                       "1300","1999","D"),
            new AopPozicija( 45, "II. Potraživanja (046 do 053)",                   null,null,"D",true),
            new AopPozicija( 46, "  1. Potraživanja od kupaca",                     "2100","2199","D"),
            new AopPozicija( 47, "  2. Potraživanja od povez. pravnih lica",        "2200","2299","D"),
            new AopPozicija( 48, "  3. Potraživanja za PDV",                        "2700","2799","D"),
            new AopPozicija( 54, "III. Financ. imovina kratk. (055+056)",           null,null,"D",true),
            new AopPozicija( 55, "  1. Kratk. fin. plasmani",                       "2300","2399","D"),
            new AopPozicija( 56, "  2. Ostale kratk. fin. investicije",             "2400","2699","D"),
            new AopPozicija( 57, "IV. Gotovina i got. ekvivalenti",                 "2000","2099","D"),
            new AopPozicija( 70, "C. UKUPNA AKTIVA (001+035+066+069)",              null,null,"D",true),
            // PASIVA
            new AopPozicija(100, "A. KAPITAL (101 do 108)",                         null,null,"P",true),
            new AopPozicija(101, "  1. Upisani kapital",                            "3000","3099","P"),
            new AopPozicija(102, "  2. Dionička / Osnivačka premija",               "3100","3199","P"),
            new AopPozicija(103, "  3. Zakonske rezerve",                           "3200","3299","P"),
            new AopPozicija(104, "  4. Statutarne i ostale rezerve",                "3300","3399","P"),
            new AopPozicija(105, "  5. Nerasporedjeni dobitak",                     "3400","3499","P"),
            new AopPozicija(106, "  6. Gubitak",                                    "3500","3599","P"),
            new AopPozicija(110, "B. DUGOROČNE OBAVEZE (111 do 119)",               null,null,"P",true),
            new AopPozicija(111, "  1. Dugoročni krediti banaka",                   "4100","4199","P"),
            new AopPozicija(112, "  2. Dugoročne obaveze prema povez. lica",        "4000","4099","P"),
            new AopPozicija(113, "  3. Ostale dugoročne obaveze",                   "4400","4499","P"),
            new AopPozicija(120, "C. KRATKOROČNE OBAVEZE (121 do 130)",             null,null,"P",true),
            new AopPozicija(121, "  1. Obaveze prema dobavljačima",                 "4300","4399","P"),
            new AopPozicija(122, "  2. Kratkoročni krediti",                        "4200","4299","P"),
            new AopPozicija(123, "  3. Obaveze za plaće",                           "4500","4599","P"),
            new AopPozicija(124, "  4. Obaveze za PDV i poreze",                    "4700","4899","P"),
            new AopPozicija(125, "  5. Ostale kratkoročne obaveze",                 "4900","4999","P"),
            new AopPozicija(270, "UKUPNO PASIVA (100+110+120+...)",                 null,null,"P",true),
        };

        /// <summary>
        /// Each map entry pairs an AOP number and caption with a konto range and a balance side.
        /// Group entries carry null ranges and get their value from the roll-up in GenerirajTabelu.
        /// Leaf entries are matched against four-character konto prefixes. Entries marked "P" have
        /// their debit-minus-credit balance negated, so credit-side amounts such as revenue or
        /// capital show as positive numbers.
        /// </summary>
        private static readonly List<AopPozicija> _mapaBilansUspjeha = new List<AopPozicija>()
        {
            // PRIHODI
            new AopPozicija(300, "I. POSLOVNI PRIHODI (301 do 307)",               null,null,"P",true),
            new AopPozicija(301, "  1. Prihodi od prodaje robe",                   "6000","6099","P"),
            new AopPozicija(302, "  2. Prihodi od prodaje proizvoda i usluga",     "6100","6199","P"),
            new AopPozicija(303, "  3. Prihodi od aktiviranja u.p. i robe",        "6200","6399","P"),
            new AopPozicija(304, "  4. Ostali poslovni prihodi",                   "6400","6599","P"),
            // RASHODI
            new AopPozicija(310, "II. POSLOVNI RASHODI (311 do 320)",              null,null,"D",true),
            new AopPozicija(311, "  1. Troškovi sirovina i materijala",            "5100","5199","D"),
            new AopPozicija(312, "  2. Troškovi usluga",                           "5300","5399","D"),
            new AopPozicija(313, "  3. Troškovi zaposlenih",                       "5200","5299","D"),
            new AopPozicija(314, "  4. Troškovi amortizacije",                     "5400","5499","D"),
            new AopPozicija(315, "  5. Ostali troškovi poslovanja",                "5500","5599","D"),
            new AopPozicija(316, "  6. Nabavna vrijednost prodate robe",           "5000","5099","D"),
            new AopPozicija(330, "III. POSLOVNI DOBITAK / GUBITAK (300-310)",      null,null,"DP",true),
            new AopPozicija(340, "IV. FINANCIJSKI PRIHODI",                        "6600","6999","P"),
            new AopPozicija(350, "V. FINANCIJSKI RASHODI",                         "5600","5999","D"),
            new AopPozicija(360, "VI. DOBITAK/GUBITAK PRIJE POREZA (330+340-350)", null,null,"DP",true),
            new AopPozicija(380, "VII. POREZ NA DOBITAK",                          "7900","7999","D"),
            new AopPozicija(400, "VIII. NETO DOBITAK / GUBITAK (360-380)",         null,null,"DP",true),
        };

        /// <summary>
        /// Sets up a maximized window and builds every control at once, so the grids exist but stay
        /// empty until Generiraj is run.
        /// </summary>
        public FrmFinaIzvjestaj()
        {
            this.Text     = "Radni AOP pregled — provjeriti mapu konta prije službene upotrebe";
            Size          = new Size(1200, 820);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState   = FormWindowState.Maximized;
            Font          = new Font("Segoe UI", 9f);
            BackColor     = Color.FromArgb(245, 247, 250);
            // Any exception from the icon helper is swallowed so that the form still opens without
            // an icon.
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
        }

        private void Izgradi()
        {
            // Toolbar
            var ts = new ToolStrip { BackColor=Color.White, GripStyle=ToolStripGripStyle.Hidden,
                                     Padding=new Padding(5), RenderMode=ToolStripRenderMode.System };
            // The toolbar buttons and the filter-panel button call the same Generiraj, so both
            // entry points produce identical results.
            TsBtn(ts,"⟳  Generiraj izvještaj",Color.FromArgb(24,95,165)).Click+=(s,e)=>Generiraj();
            TsBtn(ts,"📊  Export u Excel",    Color.FromArgb(0,128,0)  ).Click+=(s,e)=>ExportExcel();
            TsBtn(ts,"📄  Export u PDF",       Color.FromArgb(180,0,0)  ).Click+=(s,e)=>ExportPdf();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts,"⊠  Zatvori",            Color.FromArgb(60,60,60) ).Click+=(s,e)=>Close();

            // Filter panel
            var pnlFilter = new Panel { Dock=DockStyle.Top, Height=58,
                                        BackColor=Color.White, Padding=new Padding(12,10,12,8) };
            // Paints a one-pixel separator along the bottom edge of the filter panel on every
            // repaint.
            pnlFilter.Paint += (s,e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)),
                0,pnlFilter.Height-1,pnlFilter.Width,pnlFilter.Height-1);

            var flow = new FlowLayoutPanel { Dock=DockStyle.Fill,
                FlowDirection=FlowDirection.LeftToRight, WrapContents=false, AutoSize=true };

            flow.Controls.Add(Lbl("Poslovna godina:"));
            numGodina = new NumericUpDown
            {
                Minimum=2000, Maximum=DateTime.Now.Year, Width=80,
                Font=new Font("Segoe UI",9f,FontStyle.Bold)
            };
            // The default value is set before the ValueChanged handler is attached. Attaching the
            // handler first would run PostaviPeriod while dtpOd and dtpDo are still null.
            numGodina.Value = DateTime.Now.Year - 1;
            numGodina.ValueChanged += (s,e) => PostaviPeriod();
            flow.Controls.Add(numGodina);
            flow.Controls.Add(Razmak(16));
            flow.Controls.Add(Lbl("Period od:"));
            dtpOd = new DateTimePicker { Format=DateTimePickerFormat.Short, Width=100 };
            flow.Controls.Add(dtpOd);
            flow.Controls.Add(Lbl("do:"));
            dtpDo = new DateTimePicker { Format=DateTimePickerFormat.Short, Width=100 };
            flow.Controls.Add(dtpDo);
            flow.Controls.Add(Razmak(16));

            var btnG = new Button { Text="⟳  Generiraj", AutoSize=true,
                BackColor=Color.FromArgb(24,95,165), ForeColor=Color.White,
                FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            btnG.FlatAppearance.BorderSize = 0;
            btnG.Click += (s,e) => Generiraj();
            flow.Controls.Add(btnG);

            pnlFilter.Controls.Add(flow);
            // Runs once by hand because the initial Value assignment above did not trigger the
            // handler. It fills the pickers with 1 January to 31 December of the default year.
            PostaviPeriod();

            // Summary panel na dnu
            pnlSummary = new Panel
            {
                Dock=DockStyle.Bottom, Height=64,
                BackColor=Color.White, Padding=new Padding(8,6,8,6)
            };
            // Draws a top border line on the summary panel, mirroring the filter panel's bottom
            // line.
            pnlSummary.Paint += (s,e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)),
                0,0,pnlSummary.Width,0);

            var statusPanel = new Panel
            {
                Dock=DockStyle.Bottom, Height=24,
                BackColor=Color.FromArgb(24,95,165), Padding=new Padding(8,3,8,0)
            };
            lblStatus = new Label
            {
                Dock=DockStyle.Fill, ForeColor=Color.White,
                Font=new Font("Segoe UI",8.5f),
                TextAlign=ContentAlignment.MiddleLeft,
                Text="  Odaberite godinu i generirajte izvještaj"
            };
            statusPanel.Controls.Add(lblStatus);

            // Tab Control
            tabMain = new TabControl
            {
                Dock=DockStyle.Fill,
                Font=new Font("Segoe UI",9f,FontStyle.Bold),
                Padding=new Point(12,4)
            };

            // Tab 1 — Bilans stanja
            var tab1 = new TabPage("📋  Bilans stanja");
            // Both tabs get grids from the same factory, so they share styling and read-only
            // behaviour.
            gridStanje = IzgradiGrid();
            tab1.Controls.Add(gridStanje);
            tabMain.TabPages.Add(tab1);

            // Tab 2 — Bilans uspjeha
            var tab2 = new TabPage("📈  Bilans uspjeha");
            gridUspjeh = IzgradiGrid();
            tab2.Controls.Add(gridUspjeh);
            tabMain.TabPages.Add(tab2);

            // WinForms docks controls in reverse order of addition. The toolbar, added last, takes
            // the very top, and the filter panel sits below it. The status strip takes the very
            // bottom with the summary panel above it, and the Fill tab control, added first, gets
            // the remaining space.
            Controls.Add(tabMain);
            Controls.Add(pnlSummary);
            Controls.Add(statusPanel);
            Controls.Add(pnlFilter);
            Controls.Add(ts);
        }

        // ── GENERIRANJE ───────────────────────────────────────────────────────

        private void Generiraj()
        {
            // The year is used only in the status text; the actual period comes from the pickers,
            // which the user may have edited away from the full year.
            int godina = (int)numGodina.Value;
            DateTime od = dtpOd.Value.Date;
            DateTime doD = dtpDo.Value.Date;

            lblStatus.Text = "Generiranje...";
            // Pumps pending window messages so the status text repaints before the query blocks
            // the UI thread.
            Application.DoEvents();

            try
            {
                // Učitaj promete po kontu
                string sql = @"
;WITH Promet AS (
    SELECT gk.konto,
        SUM(CASE WHEN (gk.brnal = 0 OR gk.datnal<@od) THEN gk.duguje - gk.potrazuje ELSE 0 END) AS PS,
        SUM(CASE WHEN gk.brnal <> 0 AND gk.datnal>=@od AND gk.datnal<DATEADD(day,1,@do)
                 THEN gk.duguje    ELSE 0 END) AS D,
        SUM(CASE WHEN gk.brnal <> 0 AND gk.datnal>=@od AND gk.datnal<DATEADD(day,1,@do)
                 THEN gk.potrazuje ELSE 0 END) AS P,
        -- nalog zaključka (ZAK) ulazi u bilans stanja, ne u bilans uspjeha
        SUM(CASE WHEN gk.datnal<DATEADD(day,1,@do) AND gk.brnal IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK')
                 THEN gk.duguje - gk.potrazuje ELSE 0 END) AS Z
    FROM dbo.GlavnaKnjiga gk
    GROUP BY gk.konto
)
SELECT p.konto, p.PS + (p.D - p.P) AS Saldo, p.PS + (p.D - p.P) - p.Z AS SaldoBU, p.D AS Duguje, p.P AS Potrazuje
FROM Promet p";

                // Returns one row per konto, with debit-minus-credit amounts, that feeds both
                // reports.
                var prometiDt = DatabaseManager.Instance.IzvrsiUpit(sql,
                    new SqlParameter("@od",od), new SqlParameter("@do",doD));

                // Konvertuj u dictionary
                var saldiDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                // The dictionaries ignore case in konto keys. If the result held the same konto in
                // two spellings, the later row would overwrite the earlier one.
                var saldiBU   = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var duguje    = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var potrazuje = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in prometiDt.Rows)
                {
                    string k = row["konto"].ToString();
                    saldiDict[k] = Convert.ToDecimal(row["Saldo"]);
                    saldiBU[k]   = Convert.ToDecimal(row["SaldoBU"]);
                    duguje[k]    = Convert.ToDecimal(row["Duguje"]);
                    potrazuje[k] = Convert.ToDecimal(row["Potrazuje"]);
                }

                // Generiraj Bilans stanja
                var dtBS = GenerirajTabelu(_mapaBilansStanja, saldiDict, "BS");
                // Generiraj Bilans uspjeha
                var dtBU = GenerirajTabelu(_mapaBilansUspjeha, saldiBU, "BU");

                // Clearing DataSource first drops the old binding, so the grid regenerates its
                // columns from the new table before FormatGrid looks them up by name.
                gridStanje.DataSource  = null; gridStanje.DataSource  = dtBS;
                FormatGrid(gridStanje);
                gridUspjeh.DataSource  = null; gridUspjeh.DataSource  = dtBU;
                FormatGrid(gridUspjeh);

                // Summary
                decimal aktiva  = SumaGrupe(dtBS, "AOP", 70, "Iznos");
                decimal pasiva  = SumaGrupe(dtBS, "AOP", 270, "Iznos");
                decimal prihodi = SumaGrupe(dtBU, "AOP", 300, "Iznos");
                decimal rashodi = SumaGrupe(dtBU, "AOP", 310, "Iznos");
                decimal neto    = SumaGrupe(dtBU, "AOP", 400, "Iznos");
                AzurirajSummary(aktiva, pasiva, prihodi, rashodi, neto);

                lblStatus.Text = $"Izvještaj generiran za godinu {godina} · " +
                    $"Aktiva: {aktiva:#,##0.00} KM · Prihodi: {prihodi:#,##0.00} KM";
            }
            catch (Exception ex)
            {
                // Any failure, whether in the query or in building the tables, ends with a message
                // box and a short status text. The grids keep whatever they showed before.
                MessageBox.Show("Greška:\n" + ex.Message, "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Greška.";
            }
        }

        /// <summary>
        /// Produces one row per map entry, in map order, with AOP, caption, amount and the group
        /// flag. It works in two passes: first the leaf amounts from the balances, then the group
        /// totals and the computed result rows.
        /// </summary>
        private DataTable GenerirajTabelu(List<AopPozicija> mapa,
                                           Dictionary<string,decimal> saldiDict,
                                           string tip)
        {
            var dt = new DataTable();
            dt.Columns.Add("AOP",      typeof(int));
            dt.Columns.Add("Pozicija", typeof(string));
            dt.Columns.Add("Iznos",    typeof(decimal));
            dt.Columns.Add("IsGrupa",  typeof(bool));

            // Prvo izračunaj listajuće pozicije
            foreach (var p in mapa)
            {
                decimal iznos = 0;
                // Groups and entries without a range stay at 0 in this pass and are filled in
                // later.
                if (!p.IsGrupa && p.KontoOd != null)
                {
                    // Each leaf scans the whole dictionary, so the cost grows with the number of
                    // map entries times the number of kontos.
                    foreach (var kvp in saldiDict)
                    {
                        // Normalizes every konto to a four-character prefix before the ordinal
                        // range check. For example, "21" becomes "2100" and falls in 2100–2199,
                        // "5405" stays "5405" and falls in 5400–5499, and "341000" becomes "3410".
                        string k = kvp.Key.Trim().PadRight(4, '0').Substring(0, 4);   // 540, 2110, 341000 → skupina 5400, 2110, 3410
                        if (string.Compare(k, p.KontoOd, StringComparison.Ordinal) >= 0 &&
                            string.Compare(k, p.KontoDo, StringComparison.Ordinal) <= 0)
                        {
                            decimal sv = kvp.Value;
                            // The saldo is debit minus credit, so a credit balance of 500 gives sv
                            // = -500, which becomes +500 on a "P" position. A "D" position keeps
                            // the sign as it is.
                            if (p.TipSalda == "P") iznos += -sv;
                            else                   iznos +=  sv;
                        }
                    }
                }
                // Rows are added in map order, and the roll-up and result loop below depend on
                // that order.
                dt.Rows.Add(p.Aop, p.Naziv, iznos, p.IsGrupa);
            }

            // Izračunaj grupne sume
            decimal SumaAop(int aop) =>
                dt.Rows.Cast<DataRow>()
                       .Where(r => Convert.ToInt32(r["AOP"]) == aop)
                       .Sum(r => Convert.ToDecimal(r["Iznos"]));

            // Sets a parent row's amount to the sum of its children's amounts. SumaAop adds up
            // every row carrying that AOP, and a child that does not exist in this table counts as
            // 0.
            Action<int,int[]> AzuirajGrupu = (parent, children) =>
            {
                foreach (DataRow r in dt.Rows)
                    if (Convert.ToInt32(r["AOP"]) == parent)
                        r["Iznos"] = children.Sum(c => SumaAop(c));
            };

            // Bilans stanja grupe
            AzuirajGrupu(2,  new[]{3,4,5,6});
            AzuirajGrupu(13, new[]{14,15,16,17});
            AzuirajGrupu(22, new[]{23,24});
            AzuirajGrupu(1,  new[]{2,13,22});
            AzuirajGrupu(36, new[]{37,38,39,40});
            AzuirajGrupu(45, new[]{46,47,48});
            AzuirajGrupu(54, new[]{55,56});
            AzuirajGrupu(35, new[]{36,45,54,57});
            // Total assets = 1 + 35. The parent 35 already includes position 57 directly, since 57
            // is a leaf with its own konto range.
            AzuirajGrupu(70, new[]{1,35});
            AzuirajGrupu(100,new[]{101,102,103,104,105,106});
            AzuirajGrupu(110,new[]{111,112,113});
            AzuirajGrupu(120,new[]{121,122,123,124,125});
            AzuirajGrupu(270,new[]{100,110,120});

            // Bilans uspjeha grupe
            AzuirajGrupu(300,new[]{301,302,303,304});
            // Operating expenses 311–316 are "D" positions, so they are positive when the expense
            // kontos carry debit balances.
            AzuirajGrupu(310,new[]{311,312,313,314,315,316});
            // 330 = 300-310 — specijalni slučaj
            foreach (DataRow r in dt.Rows)
            {
                int aop = Convert.ToInt32(r["AOP"]);
                if (aop == 330) r["Iznos"] = SumaAop(300) - SumaAop(310);
                if (aop == 360) r["Iznos"] = SumaAop(330) + SumaAop(340) - SumaAop(350);
                if (aop == 400) r["Iznos"] = SumaAop(360) - SumaAop(380);
            }

            return dt;
        }

        /// <summary>
        /// Returns the amount of the first row with the requested AOP, or 0 if no such row exists.
        /// </summary>
        private decimal SumaGrupe(DataTable dt, string aopCol, int aop, string iznosCol)
        {
            foreach (DataRow r in dt.Rows)
                if (Convert.ToInt32(r[aopCol]) == aop)
                    return Convert.ToDecimal(r[iznosCol]);
            return 0;
        }

        private void FormatGrid(DataGridView grid)
        {
            // Columns are looked up by name. If the grid has no bound columns, the outer catch
            // swallows the failure and the grid stays unstyled.
            try
            {
                grid.Columns["AOP"].Width       = 55;
                grid.Columns["IsGrupa"].Visible = false;
                grid.Columns["Pozicija"].Width  = 400;
                grid.Columns["Iznos"].Width     = 150;
                grid.Columns["Iznos"].DefaultCellStyle.Format    = "#,##0.00";
                grid.Columns["Iznos"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                grid.Columns["AOP"].HeaderText       = "AOP";
                grid.Columns["Pozicija"].HeaderText  = "Pozicija";
                grid.Columns["Iznos"].HeaderText     = "Iznos (KM)";

                foreach (DataGridViewRow r in grid.Rows)
                {
                    // Group rows, marked by the hidden IsGrupa column, get a light blue background
                    // and bold text.
                    if (Convert.ToBoolean(r.Cells["IsGrupa"].Value))
                    {
                        r.DefaultCellStyle.BackColor = Color.FromArgb(225,235,250);
                        r.DefaultCellStyle.Font      = new Font("Segoe UI",9f,FontStyle.Bold);
                    }
                    // Negativni brojevi → crveno
                    try
                    {
                        // The inner try keeps one unreadable cell from stopping the styling of the
                        // remaining rows.
                        decimal v = Convert.ToDecimal(r.Cells["Iznos"].Value);
                        if (v < 0)
                            r.Cells["Iznos"].Style.ForeColor = Color.FromArgb(163,45,45);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the summary panel from scratch on every run, so earlier cards never pile up.
        /// </summary>
        private void AzurirajSummary(decimal aktiva, decimal pasiva,
                                      decimal prihodi, decimal rashodi, decimal neto)
        {
            pnlSummary.Controls.Clear();
            var items = new[]
            {
                ("Aktiva",   aktiva,  Color.FromArgb(24,95,165)),
                ("Pasiva",   pasiva,  Color.FromArgb(60,60,80)),
                ("Prihodi",  prihodi, Color.FromArgb(15,109,56)),
                ("Rashodi",  rashodi, Color.FromArgb(163,45,45)),
                ("Rezultat", neto,    neto >= 0 ? Color.FromArgb(15,109,56) : Color.FromArgb(163,45,45)),
            };
            // Cards are 155 pixels wide and start 162 pixels apart, leaving a 7-pixel gap. Five
            // cards fill about 818 pixels.
            int x = 8;
            foreach (var (naslov, vrijednost, boja) in items)
            {
                var pnl = new Panel { Left=x, Top=6, Width=155, Height=52,
                                      BackColor=Color.FromArgb(245,247,250) };
                // Draws a one-pixel frame just inside the card's bounds.
                pnl.Paint += (s,e) => e.Graphics.DrawRectangle(new Pen(Color.FromArgb(220,225,235)),
                    0,0,pnl.Width-1,pnl.Height-1);
                pnl.Controls.Add(new Label { Text=naslov, Left=8, Top=4, Width=139, Height=16,
                    Font=new Font("Segoe UI",8f), ForeColor=Color.FromArgb(100,100,100) });
                pnl.Controls.Add(new Label { Text=vrijednost.ToString("#,##0.00 KM"), Left=8, Top=20,
                    Width=139, Height=24, Font=new Font("Segoe UI",10f,FontStyle.Bold), ForeColor=boja });
                pnlSummary.Controls.Add(pnl);
                x += 162;
            }
        }

        // ── EXPORT ────────────────────────────────────────────────────────────

        private void ExportExcel()
        {
            // Both grids are bound together in Generiraj, so checking the balance-sheet grid is
            // enough to know whether a report exists.
            if (gridStanje.DataSource == null) { MessageBox.Show("Prvo generirajte izvještaj!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            int godina = (int)numGodina.Value;
            ExportHelper.ExportujExcel((DataTable)gridStanje.DataSource,
                $"Bilans stanja {godina}",
                new[]{$"Godina: {godina}", $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}"});
            // The income statement goes to a second, separate export only if the user confirms.
            if (MessageBox.Show("Exportovati i Bilans uspjeha?","Export",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
                ExportHelper.ExportujExcel((DataTable)gridUspjeh.DataSource,
                    $"Bilans uspjeha {godina}",
                    new[]{$"Godina: {godina}", $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}"});
            lblStatus.Text = "Excel export završen.";
        }

        /// <summary>
        /// Exports only the table on the active tab: index 0 is the balance sheet and any other
        /// index is the income statement.
        /// </summary>
        private void ExportPdf()
        {
            if (gridStanje.DataSource == null) { MessageBox.Show("Prvo generirajte izvještaj!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            int godina = (int)numGodina.Value;
            string naslov = tabMain.SelectedIndex == 0 ? "Bilans stanja" : "Bilans uspjeha";
            ExportHelper.ExportujPDF(
                tabMain.SelectedIndex == 0 ? (DataTable)gridStanje.DataSource : (DataTable)gridUspjeh.DataSource,
                $"GFI-POD — {naslov} {godina}",
                new[]{$"Godina: {godina}", $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}"});
            lblStatus.Text = "PDF export završen.";
        }

        // ── POMOĆNE ───────────────────────────────────────────────────────────

        private void PostaviPeriod()
        {
            // Resets the period to the whole selected calendar year whenever the year changes,
            // overwriting any dates the user entered by hand.
            int g = (int)numGodina.Value;
            dtpOd.Value = new DateTime(g, 1, 1);
            dtpDo.Value = new DateTime(g, 12, 31);
        }

        private DataGridView IzgradiGrid()
        {
            return new DataGridView
            {
                Dock=DockStyle.Fill, ReadOnly=true,
                AllowUserToAddRows=false, AllowUserToDeleteRows=false,
                RowHeadersVisible=false,
                SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor=Color.White, BorderStyle=BorderStyle.None,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
                Font=new Font("Segoe UI",8.5f),
                AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(248,249,252)},
                ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{
                    BackColor=Color.FromArgb(40,55,80), ForeColor=Color.White,
                    Font=new Font("Segoe UI",8.5f,FontStyle.Bold), Padding=new Padding(4)},
                EnableHeadersVisualStyles=false
            };
        }

        /// <summary>
        /// Creates a coloured toolbar button and adds it to the strip, returning it so the caller
        /// can attach its Click handler in the same expression.
        /// </summary>
        private ToolStripButton TsBtn(ToolStrip ts, string tekst, Color boja)
        {
            var b = new ToolStripButton(tekst)
            {
                BackColor=boja, ForeColor=Color.White,
                Font=new Font("Segoe UI",9f,FontStyle.Bold),
                Margin=new Padding(3,2,3,2), Padding=new Padding(10,4,10,4), AutoSize=true
            };
            ts.Items.Add(b);
            return b;
        }

        /// <summary>
        /// Lbl adds a small top margin so labels line up vertically with the inputs in the flow
        /// panel.
        /// </summary>
        private Label Lbl(string t) => new Label { Text=t, AutoSize=true,
            TextAlign=ContentAlignment.MiddleLeft, Margin=new Padding(4,6,4,0) };
        /// <summary>
        /// Razmak is an invisible, one-pixel-high panel that adds horizontal spacing in the flow
        /// layout.
        /// </summary>
        private Panel Razmak(int w) => new Panel { Width=w, Height=1 };
    }
}
