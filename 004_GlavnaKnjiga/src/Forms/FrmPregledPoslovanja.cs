/*
 * Builds a WinForms dashboard that totals general-ledger entries for a chosen date range and shows
 * the results as eight painted KPI cards, a monthly income/expense bar chart, a top-10 accounts
 * grid and a monthly summary grid. The constructor must call Izgradi before UcitajSve, because
 * loading reads the date pickers and writes into the labels, grids and cards that Izgradi creates.
 * UcitajSve reloads the account masks, runs three parameterised queries against dbo.GlavnaKnjiga
 * and sets the card values and the two monthly arrays. It then invalidates the panels so their
 * Paint handlers redraw from that shared state. The refresh button and an OK result from the
 * settings dialog run the same load again.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // ═══════════════════════════════════════════════════════════════
    //  DASHBOARD — ERP Pregled poslovanja
    //  Kartice: Prihodi, Rashodi, Rezultat, Aktiva, Pasiva, Gotovina, Potraž. od kupaca, Obav. prema dobavlj.
    //  Mini-grafikon: promet po mjesecima (I–XII) pored top-10 prometa po kontu.
    // ═══════════════════════════════════════════════════════════════
    public class FrmPregledPoslovanja : Form
    {
        // ── Kontrole ────────────────────────────────────────────────
        private DateTimePicker    dtpOd, dtpDo;
        /// <summary>
        /// Holds no child controls for the cards; its Paint handler draws all eight of them, so new
        /// card values appear only after this panel is invalidated.
        /// </summary>
        private Panel             pnlKpiGrid;
        private DataGridView      gridTopKonta, gridMjeseci;
        private Label             lblStatus;
        private Panel             pnlChartArea;           // cjevovodni crtež
        private KpiKartica kpiPrihodi, kpiRashodi, kpiRezultat;
        private KpiKartica kpiAktiva,  kpiPasiva,  kpiGotovina;
        private KpiKartica kpiPotrazKupci, kpiObavDob;

        // podaci za grafikon
        private decimal[] _prihodiMjesec = new decimal[12];
        /// <summary>
        /// Filled and read in the same way as _prihodiMjesec; both arrays keep their length of 12
        /// for the life of the form and are only cleared, never reallocated.
        /// </summary>
        private decimal[] _rashodiMjesec = new decimal[12];

        public FrmPregledPoslovanja()
        {
            Text          = "Pregled poslovanja — ERP Dashboard";
            Size          = new Size(1280, 900);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState   = FormWindowState.Maximized;
            Font          = new Font("Segoe UI", 9F);
            BackColor     = Color.FromArgb(235, 239, 248);
            // Any exception while setting the icon is swallowed, so the form still opens without
            // it.
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
            // Loads data as soon as the form is built, using the default period that Izgradi put
            // into the pickers.
            UcitajSve();
        }

        // ── Izgradnja UI ──────────────────────────────────────────────
        private void Izgradi()
        {
            // ── HEADER ──────────────────────────────────────────────
            var pnlHdr = new Panel
            {
                Dock = DockStyle.Top, Height = 56,
                BackColor = Color.FromArgb(24, 95, 165)
            };
            pnlHdr.Controls.Add(new Label
            {
                Text = "  📊  Pregled poslovanja",
                Dock = DockStyle.Left, Width = 320,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            });

            // Filter + dugmad
            var flpHdr = new FlowLayoutPanel
            {
                Dock          = DockStyle.Right,
                Width         = 420,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = false,
                AutoSize      = false,
                Padding       = new Padding(0, 12, 12, 0)
            };
            flpHdr.Controls.Add(HdrLbl("Period od:"));
            // Both pickers start from the period that DatabaseManager reports; changing a picker
            // does not reload by itself, and the refresh button must be pressed.
            dtpOd = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short, Width = 100,
                Value  = DatabaseManager.Instance.PeriodOd()
            };
            flpHdr.Controls.Add(dtpOd);
            flpHdr.Controls.Add(HdrLbl(" do:"));
            dtpDo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short, Width = 100,
                Value  = DatabaseManager.Instance.PeriodDo()
            };
            flpHdr.Controls.Add(dtpDo);

            var btnOsvjezi = new Button
            {
                Text = "⟳", Width = 38, Height = 28,
                BackColor = Color.FromArgb(200, 220, 255),
                ForeColor = Color.FromArgb(24, 95, 165),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOsvjezi.FlatAppearance.BorderSize = 0;
            // Reloads everything with whatever dates the pickers hold at the moment of the click.
            btnOsvjezi.Click += (s, e) => UcitajSve();
            flpHdr.Controls.Add(btnOsvjezi);

            // Dugme za konfiguraciju maski
            var btnPostavke = new Button
            {
                Text      = "⚙",
                Width     = 38, Height = 28,
                BackColor = Color.FromArgb(235, 240, 250),
                ForeColor = Color.FromArgb(40, 55, 80),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor    = Cursors.Hand,
                Tag       = "Postavke konta za Dashboard"
            };
            btnPostavke.FlatAppearance.BorderSize = 0;
            btnPostavke.Click += (s, e) =>
            {
                // The dialog is disposed when the block exits; the dashboard reloads only on OK,
                // and the reload picks up new masks because UcitajSve reads DashboardPostavke
                // afresh each time.
                using (var f = new FrmDashboardPostavke())
                {
                    if (f.ShowDialog(this) == DialogResult.OK)
                        UcitajSve();
                }
            };
            flpHdr.Controls.Add(btnPostavke);
            pnlHdr.Controls.Add(flpHdr);

            // ── STATUS BAR ───────────────────────────────────────────
            var pnlStatus = new Panel
            {
                Dock = DockStyle.Bottom, Height = 24,
                BackColor = Color.FromArgb(24, 95, 165),
                Padding   = new Padding(8, 3, 8, 0)
            };
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "  Učitavam..."
            };
            pnlStatus.Controls.Add(lblStatus);

            // ── KPI GRID (8 kartica u jednom redu) ──────────────────
            pnlKpiGrid = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 180,
                BackColor = Color.Transparent,
                Padding   = new Padding(12, 10, 12, 4)
            };
            // kreiraj kartice; crtaju se u Paint događaju panela
            kpiPrihodi    = new KpiKartica("Prihodi",            "0.00 KM", Color.FromArgb(15,109,56),  "▲");
            kpiRashodi    = new KpiKartica("Rashodi",            "0.00 KM", Color.FromArgb(163,45,45),  "▼");
            kpiRezultat   = new KpiKartica("Neto rezultat",      "0.00 KM", Color.FromArgb(24,95,165),  "=");
            kpiAktiva     = new KpiKartica("Aktiva",             "0.00 KM", Color.FromArgb(60,80,120),  "□");
            kpiPasiva     = new KpiKartica("Pasiva",             "0.00 KM", Color.FromArgb(80,70,120),  "□");
            kpiGotovina   = new KpiKartica("Gotovina",           "0.00 KM", Color.FromArgb(0,130,160),  "💰");
            kpiPotrazKupci= new KpiKartica("Potraž. od kupaca",  "0.00 KM", Color.FromArgb(200,130,0), "👥");
            kpiObavDob    = new KpiKartica("Obav. prema dobav.", "0.00 KM", Color.FromArgb(120,60,160),"🏭");

            // The Paint lambda captures this array, and its order sets the left-to-right order of
            // the cards.
            var kartice = new[] {
                kpiPrihodi, kpiRashodi, kpiRezultat, kpiAktiva,
                kpiPasiva,  kpiGotovina, kpiPotrazKupci, kpiObavDob
            };
            pnlKpiGrid.Paint += (s, e) => CrtajKpiKartice(e.Graphics, kartice);

            // ── HLAVNI SPLIT: lijevi (grafikon) | desni (tabele) ────
            var splitMain = new SplitContainer
            {
                Dock             = DockStyle.Fill,
                Orientation      = Orientation.Vertical,
                SplitterWidth    = 6,
                BackColor        = Color.FromArgb(200,210,225),
                SplitterDistance = 640
            };

            // ** Panel grafikon **
            pnlChartArea = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.White,
                Padding   = new Padding(10)
            };
            // Docked to the top of the chart panel; its 26-pixel height is the same 26 that
            // PnlChartArea_Paint subtracts when it places the plot area below it.
            var lblCharHdr = new Label
            {
                Text      = "Prihodi / Rashodi po mjesecima",
                Dock      = DockStyle.Top,
                Height    = 26,
                Font      = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40,55,80),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(4,0,0,0)
            };
            pnlChartArea.Controls.Add(lblCharHdr);
            // The bars are drawn directly on this panel's surface under the header label, rather
            // than in a chart control.
            pnlChartArea.Paint += PnlChartArea_Paint;
            splitMain.Panel1.Controls.Add(pnlChartArea);

            // ** Desni panel: top konta + mjesecna tabela **
            var splitDesni = new SplitContainer
            {
                Dock          = DockStyle.Fill,
                Orientation   = Orientation.Horizontal,
                SplitterWidth = 6,
                BackColor     = Color.FromArgb(200,210,225)
            };

            // Top konta
            var lblTopHdr = new Label
            {
                Text      = "  Top 10 konta po prometu",
                Dock      = DockStyle.Top, Height = 24,
                Font      = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(50,65,90),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            gridTopKonta = IzgradiMiniGrid();
            splitDesni.Panel1.Controls.Add(gridTopKonta);
            // The Top label is added after the Fill grid because WinForms docks the last-added
            // control first, so the label takes the top strip and the grid fills what remains.
            splitDesni.Panel1.Controls.Add(lblTopHdr);

            // Mjesecni pregled
            var lblMjesHdr = new Label
            {
                Text      = "  Mjesečni pregled prihoda/rashoda",
                Dock      = DockStyle.Top, Height = 24,
                Font      = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(50,65,90),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            gridMjeseci = IzgradiMiniGrid();
            splitDesni.Panel2.Controls.Add(gridMjeseci);
            // Uses the same order as the upper pane, with the grid first and the header label
            // second, so the header stays above the grid.
            splitDesni.Panel2.Controls.Add(lblMjesHdr);

            splitMain.Panel2.Controls.Add(splitDesni);
            // Added in reverse visual order for docking: the header is docked first at the top,
            // then the status bar at the bottom, then the KPI strip under the header, and the
            // split container fills the rest.
            Controls.Add(splitMain);
            Controls.Add(pnlKpiGrid);
            Controls.Add(pnlStatus);
            Controls.Add(pnlHdr);
        }

        // ── Učitaj sve ────────────────────────────────────────────────
        private void UcitajSve()
        {
            // Date strips the time of day, so both query bounds are midnight values used in an
            // inclusive BETWEEN.
            DateTime od = dtpOd.Value.Date;
            DateTime do_ = dtpDo.Value.Date;
            lblStatus.Text = "Učitavam dashboard...";
            // Lets the status label repaint before the queries, which run synchronously and block
            // the UI thread.
            Application.DoEvents();

            try
            {
                // Masks are read on every load, so edits made in the settings dialog take effect
                // on the next refresh.
                var pos = DashboardPostavke.Ucitaj();

                // ── Glavni KPI iz GlavnaKnjiga ──────────────────────
                var dtKpi = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT RTRIM(konto) AS Konto,
       SUM(CASE WHEN brnal<>0 AND datnal BETWEEN @od AND @do THEN ISNULL(duguje,0) ELSE 0 END) AS DugPeriod,
       SUM(CASE WHEN brnal<>0 AND datnal BETWEEN @od AND @do THEN ISNULL(potrazuje,0) ELSE 0 END) AS PotPeriod,
       SUM(CASE WHEN datnal <= @do THEN ISNULL(duguje,0) ELSE 0 END) AS DugStanje,
       SUM(CASE WHEN datnal <= @do THEN ISNULL(potrazuje,0) ELSE 0 END) AS PotStanje
FROM dbo.GlavnaKnjiga
GROUP BY RTRIM(konto)",
                    new SqlParameter("@od", od), new SqlParameter("@do", do_));

                // Izračunaj glavne KPI po maskama
                decimal prihodi     = ZbrojiMasku(dtKpi, pos.Prihodi,          false, true);
                // The period columns count only rows with brnal other than 0 dated inside od..do,
                // while the Stanje columns count every row up to do with no brnal filter. The
                // third argument chooses between them. The fourth chooses credit minus debit, used
                // for income, supplier liabilities and liabilities so that credit-side totals come
                // out positive, or debit minus credit for the rest.
                decimal rashodi     = ZbrojiMasku(dtKpi, pos.Rashodi,          false, false);
                // Example: prihodi 50,000 and rashodi 62,000 give a rezultat of -12,000, which the
                // card then shows in red with a down arrow.
                decimal rezultat    = prihodi - rashodi;
                // Cash, receivables and assets are cumulative balances up to the end date, not
                // period turnover, so their values do not depend on the start date.
                decimal gotovina    = ZbrojiMasku(dtKpi, pos.Gotovina,         true,  false);
                decimal potrazKup   = ZbrojiMasku(dtKpi, pos.PotrazivanjaKupaca, true, false);
                decimal obavDob     = ZbrojiMasku(dtKpi, pos.ObavezeDobavljacima,true, true);
                decimal aktiva      = ZbrojiMasku(dtKpi, pos.Aktiva,           true,  false);
                decimal pasiva      = ZbrojiMasku(dtKpi, pos.Pasiva,           true,  true);

                // ── Postavi KPI kartice ─────────────────────────────
                kpiPrihodi.PostaviVrijednost(prihodi);
                kpiRashodi.PostaviVrijednost(rashodi);
                kpiRezultat.PostaviVrijednost(rezultat);
                kpiAktiva.PostaviVrijednost(aktiva);
                kpiPasiva.PostaviVrijednost(pasiva);
                kpiGotovina.PostaviVrijednost(gotovina);
                kpiPotrazKupci.PostaviVrijednost(potrazKup);
                kpiObavDob.PostaviVrijednost(obavDob);
                // Needed because the cards are painted rather than child controls; without it the
                // old figures stay on screen until something else repaints the panel.
                pnlKpiGrid.Invalidate();

                // ── Top 10 konta ────────────────────────────────────
                string sqlTop = @"
SELECT TOP 10
    gk.konto AS [Konto],
    k.opis AS [Naziv],
    SUM(ABS(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))) AS [Promet]
FROM dbo.GlavnaKnjiga gk
INNER JOIN dbo.Konta k ON k.konto = gk.konto
WHERE gk.brnal <> 0 AND gk.datnal BETWEEN @od AND @do
GROUP BY gk.konto, k.opis
ORDER BY SUM(ABS(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))) DESC";

                // Joins dbo.Konta on the untrimmed konto, unlike the other queries, so ledger
                // accounts without a matching Konta row are dropped. Each row adds the absolute
                // value of debit minus credit, so a row with debit 100 and credit 100 adds 0,
                // while rows of 300 debit and 300 credit on separate lines add 600.
                gridTopKonta.DataSource = DatabaseManager.Instance.IzvrsiUpit(sqlTop,
                    new SqlParameter("@od", od), new SqlParameter("@do", do_));

                // The column indexer throws if a column name is absent, and any such error is
                // swallowed so the grid keeps its default formatting.
                try
                {
                    gridTopKonta.Columns["Konto"].Width = 70;
                    gridTopKonta.Columns["Naziv"].Width = 200;
                    gridTopKonta.Columns["Promet"].Width = 110;
                    gridTopKonta.Columns["Promet"].DefaultCellStyle.Format = "#,##0.00";
                    gridTopKonta.Columns["Promet"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                catch { }

                // ── Mjesečni podaci za prihode/rashode ──────────────
                var dtMjesecni = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT MONTH(datnal) AS Mj, RTRIM(konto) AS Konto,
       SUM(ISNULL(duguje,0)) AS Duguje,
       SUM(ISNULL(potrazuje,0)) AS Potrazuje
FROM dbo.GlavnaKnjiga
WHERE brnal<>0 AND datnal BETWEEN @od AND @do
GROUP BY MONTH(datnal), RTRIM(konto)
ORDER BY MONTH(datnal), RTRIM(konto)",
                    new SqlParameter("@od", od), new SqlParameter("@do", do_));

                // Reset mjesečnih nizova
                Array.Clear(_prihodiMjesec, 0, 12);
                // Both arrays are cleared before accumulating, because the += below would
                // otherwise add onto the totals from the previous load.
                Array.Clear(_rashodiMjesec, 0, 12);

                foreach (DataRow r in dtMjesecni.Rows)
                {
                    // SQL MONTH returns 1..12, which is shifted here to a 0-based index; the range
                    // check keeps any other value from indexing outside the arrays.
                    int mj = Convert.ToInt32(r["Mj"]) - 1;
                    if (mj < 0 || mj > 11) continue;
                    string k   = Convert.ToString(r["Konto"]).Trim();
                    // ToD turns DBNull or any value Convert rejects into 0, so a missing amount
                    // counts as nothing.
                    decimal dug = ToD(r["Duguje"]);
                    // An account that matches both masks feeds both arrays. Example: an income
                    // account with credit 1,000 and debit 200 in March adds 800 to
                    // _prihodiMjesec[2], while an expense account with debit 500 and credit 100
                    // adds 400 to _rashodiMjesec[2].
                    decimal pot = ToD(r["Potrazuje"]);

                    // Prihodi: konto je u maski prihoda → potraživanje je prihod
                    if (DashboardPostavke.KontoOdgovara(k, pos.Prihodi))
                        _prihodiMjesec[mj] += (pot - dug);
                    // Rashodi: konto je u maski rashoda → duguje je rashod
                    if (DashboardPostavke.KontoOdgovara(k, pos.Rashodi))
                        _rashodiMjesec[mj] += (dug - pot);
                }

                // Prikaži mjesečni pregled u gridu
                var dtMjes = new DataTable();
                // Mj keeps the month number with each row even though the column is hidden later;
                // Rezultat is computed here in memory rather than in SQL.
                dtMjes.Columns.Add("Mj",       typeof(int));
                dtMjes.Columns.Add("Mjesec",   typeof(string));
                dtMjes.Columns.Add("Prihodi",  typeof(decimal));
                dtMjes.Columns.Add("Rashodi",  typeof(decimal));
                dtMjes.Columns.Add("Rezultat", typeof(decimal));

                var cult = System.Globalization.CultureInfo.CurrentCulture;
                // Months where both totals are exactly zero get no row, so the grid lists only
                // active months while the chart still shows all twelve slots.
                for (int i = 0; i < 12; i++)
                {
                    if (_prihodiMjesec[i] == 0 && _rashodiMjesec[i] == 0) continue;
                    // Month names come from the current UI culture, whereas the chart's x-axis
                    // uses a fixed array of short names.
                    string mjesecNaziv = cult.DateTimeFormat.GetMonthName(i + 1);
                    dtMjes.Rows.Add(i+1, mjesecNaziv,
                        _prihodiMjesec[i], _rashodiMjesec[i],
                        _prihodiMjesec[i] - _rashodiMjesec[i]);
                }
                gridMjeseci.DataSource = dtMjes;

                try
                {
                    // The indexers here throw if a column is missing, which the catch below
                    // absorbs, leaving the rest of the formatting unapplied.
                    gridMjeseci.Columns["Mj"].Visible = false;
                    gridMjeseci.Columns["Mjesec"].Width = 90;
                    foreach (string col in new[]{"Prihodi","Rashodi","Rezultat"})
                    {
                        gridMjeseci.Columns[col].Width = 110;
                        gridMjeseci.Columns[col].DefaultCellStyle.Format = "#,##0.00";
                        gridMjeseci.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    }
                    // Rows are coloured by the sign of the result, with zero counted as positive
                    // and shown in green.
                    foreach (DataGridViewRow dgr in gridMjeseci.Rows)
                    {
                        if (dgr.IsNewRow) continue;
                        // The null fallback yields 0 and therefore green for an empty cell.
                        decimal rez = Convert.ToDecimal(dgr.Cells["Rezultat"].Value ?? 0m);
                        dgr.Cells["Rezultat"].Style.ForeColor = rez >= 0
                            ? Color.FromArgb(15,109,56) : Color.FromArgb(163,45,45);
                    }
                }
                catch { }

                // Forces the chart to repaint from the freshly filled monthly arrays.
                pnlChartArea.Invalidate(); // ponovo cjevovodni crtež

                // Shows the period, the three main totals and the raw mask strings, so the active
                // masks can be checked at a glance.
                lblStatus.Text = $"Dashboard osvježen · {od:dd.MM.yyyy}–{do_:dd.MM.yyyy} · " +
                                 $"Prihodi {prihodi:#,##0.00} · Rashodi {rashodi:#,##0.00} · Rezultat {rezultat:#,##0.00} KM · " +
                                 $"Maske: P[{pos.Prihodi}] R[{pos.Rashodi}]";
            }
            catch (Exception ex)
            {
                // Any failure in any query or step ends up here; cards, grids or arrays already
                // updated before the failure keep their new values, and everything later keeps the
                // previous load's values.
                lblStatus.Text = "Greška: " + ex.Message;
            }
        }

        // ── Zbroj DataTable redova koji odgovaraju masci ─────────────
        private static decimal ZbrojiMasku(DataTable dt, string maska, bool stanje, bool potMinusDug)
        {
            // Adds up only the rows whose account matches the mask, using the column pair and sign
            // chosen by the flags. Example with stanje false and potMinusDug true: rows of (debit
            // 200, credit 1,000) and (debit 0, credit 300) give 800 + 300 = 1,100. If no row
            // matches, the result is 0.
            decimal result = 0;
            foreach (DataRow r in dt.Rows)
            {
                // The query already right-trims konto; Trim also removes leading spaces before
                // mask matching.
                string k = Convert.ToString(r["Konto"]).Trim();
                if (!DashboardPostavke.KontoOdgovara(k, maska)) continue;
                decimal d = ToD(r[stanje ? "DugStanje"  : "DugPeriod"]);
                decimal p = ToD(r[stanje ? "PotStanje"  : "PotPeriod"]);
                result += potMinusDug ? (p - d) : (d - p);
            }
            return result;
        }

        // ── Crtanje KPI kartica ──────────────────────────────────────
        private void CrtajKpiKartice(Graphics g, KpiKartica[] kartice)
        {
            var pnl = pnlKpiGrid;
            Rectangle rc = pnl.ClientRectangle;
            // Cards share the client width equally, with margins between them and at both ends,
            // and the panel's Padding is ignored. Example: a width of 1,256 with 8 cards gives
            // (1256 − 90) / 8 = 145 px each, and a height of 180 gives 160 px cards.
            int margin = 10, n = kartice.Length;
            int kartW = (rc.Width - margin * (n + 1)) / n;
            int kartH = rc.Height - margin * 2;

            for (int i = 0; i < n; i++)
            {
                var k = kartice[i];
                // Each card starts one card width plus one margin to the right of the previous
                // one, so with 145 px cards i = 3 starts at x = 10 + 3 × 155 = 475.
                int x = margin + i * (kartW + margin), y = margin;
                var outRc = new Rectangle(x, y, kartW, kartH);

                // senka + kartica
                using (var gpS = new GraphicsPath())
                {
                    // The shadow is offset 2 px right and 3 px down, and it is filled before the
                    // white card so that only its edge shows.
                    GraphicsPathExtensions.AddRoundedRectangle(gpS, new Rectangle(x+2,y+3,kartW,kartH), 10);
                    using var bs = new SolidBrush(Color.FromArgb(30, 0, 0, 0));
                    g.FillPath(bs, gpS);
                }
                using (var gp = new GraphicsPath())
                {
                    GraphicsPathExtensions.AddRoundedRectangle(gp, outRc, 10);
                    using var bg = new SolidBrush(Color.White); g.FillPath(bg, gp);

                    // boja tanka traka gore
                    using var top = new SolidBrush(k.Boja);
                    // Draws a 4 px colour strip inset 10 px from each side, with the same brush
                    // reused for the icon.
                    g.FillRectangle(top, new Rectangle(x+10, y, kartW-20, 4));

                    // ikona
                    using var ikFont = new Font("Segoe UI", 18F);
                    g.DrawString(k.Ikona, ikFont, top, x+10, y+12);

                    // naziv
                    using var nFont = new Font("Segoe UI", 8F);
                    using var nBr   = new SolidBrush(Color.FromArgb(100,100,120));
                    g.DrawString(k.Naziv, nFont, nBr, x+10, y+44);

                    // vrijednost
                    using var vFont = new Font("Segoe UI", 11F, FontStyle.Bold);
                    using var vBr   = new SolidBrush(k.Boja);
                    // The value is drawn without a currency suffix; "KM" is placed just after its
                    // measured width, so the suffix follows numbers of any length.
                    string val = k.Vrijednost.ToString("#,##0.00");
                    g.DrawString(val, vFont, vBr, x+8, y+62);
                    using var km = new Font("Segoe UI", 7.5F);
                    var valSz = g.MeasureString(val, vFont);
                    g.DrawString("KM", km, nBr, x+8+valSz.Width+2, y+72);

                    // trend
                    string trend = k.Vrijednost > 0 ? "▲" : k.Vrijednost < 0 ? "▼" : "—";
                    // The arrow reflects only the sign of the value itself, not a change against
                    // an earlier period; zero shows a dash but still uses the green brush, because
                    // the colour test is >= 0.
                    using var trFont = new Font("Segoe UI", 9F, FontStyle.Bold);
                    using var trBr = new SolidBrush(k.Vrijednost >= 0
                        ? Color.FromArgb(15,109,56) : Color.FromArgb(163,45,45));
                    // The magnitude is rounded to whole units here, while the main value above
                    // shows two decimals.
                    g.DrawString(trend + " " + Math.Abs(k.Vrijednost).ToString("#,##0"), trFont, trBr, x+10, y+kartH-30);
                }
            }
        }

        // ── Crtanje cjevovodnog (bar) grafikona ─────────────────────
        private void PnlChartArea_Paint(object sender, PaintEventArgs e)
        {
            var g   = e.Graphics;
            var rc  = pnlChartArea.ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Margins around the plot: 60 px on the left leaves room for the y-axis labels, which
            // start 52 px left of x0.
            int leftPad   = 60, rightPad = 20, bottomPad = 40, topPad = 40;
            int chartW    = rc.Width - leftPad - rightPad;
            // Example: a client height of 500 gives chartH = 500 − 40 − 40 − 26 = 394; too small a
            // panel skips drawing entirely.
            int chartH    = rc.Height - topPad - bottomPad - 26; // -26 za naslov
            if (chartW <= 0 || chartH <= 0) return;

            // The scale uses the largest absolute value across both series, so the tallest bar
            // always reaches the top of the plot.
            decimal maxVal = 0;
            for (int i = 0; i < 12; i++)
            {
                if (Math.Abs(_prihodiMjesec[i]) > maxVal) maxVal = Math.Abs(_prihodiMjesec[i]);
                if (Math.Abs(_rashodiMjesec[i]) > maxVal) maxVal = Math.Abs(_rashodiMjesec[i]);
            }
            // With all months at zero there is nothing to scale against, and dividing by maxVal
            // below would fail, so a hint message is drawn instead.
            if (maxVal == 0)
            {
                using var f = new Font("Segoe UI", 10F);
                g.DrawString("Nema podataka za prikaz. Provjerite period i kontni plan.",
                    f, Brushes.Gray, rc.Left + leftPad + 10, rc.Top + 60);
                return;
            }

            // Continuing the example above, baseY = 0 + 40 + 394 + 26 = 460, the bottom edge of
            // the plot area.
            int baseY = rc.Top + topPad + chartH + 26; // bazna linija y-os
            int x0    = rc.Left + leftPad;

            // Pozadina grafikona
            g.FillRectangle(new SolidBrush(Color.FromArgb(248,250,255)), x0, rc.Top+topPad+26, chartW, chartH);

            // Horizontalne linije i Y-os labele
            using var gridPen = new Pen(Color.FromArgb(220,225,240));
            int ySeg = 4;
            for (int i = 0; i <= ySeg; i++)
            {
                // Five gridlines split the plot into four equal bands; with chartH 394, i = 2
                // gives gy = 460 − 197 = 263.
                int gy = baseY - (int)((decimal)i / ySeg * chartH);
                g.DrawLine(gridPen, x0, gy, x0 + chartW, gy);
                decimal tick = (decimal)i / ySeg * maxVal;
                // Labels are in thousands and rounded; with maxVal 120,000, i = 1 gives a tick of
                // 30,000 and the label "30K".
                string lbl = (tick / 1000).ToString("#,##0") + "K";
                using var lblFont = new Font("Segoe UI", 7F);
                g.DrawString(lbl, lblFont, Brushes.Gray, x0 - 52, gy - 7);
            }

            // X-os mjeseci
            int groups = 12;
            // Each month gets an equal slot, and each bar takes 35% of it; chartW 560 gives gW ≈
            // 46.7 and barW ≈ 16.3.
            float gW   = (float)chartW / groups;
            float barW = gW * 0.35f;
            string[] mNaz = {"Jan","Feb","Mar","Apr","Maj","Jun","Jul","Aug","Sep","Okt","Nov","Dec"};

            for (int m = 0; m < 12; m++)
            {
                // Bars start 5% into their month slot, so neighbouring months do not touch.
                float xBase = x0 + m * gW + gW * 0.05f;

                // Prihodi — zelena cijev
                float hP = (float)(Math.Abs(_prihodiMjesec[m]) / maxVal * chartH);
                // Heights use absolute values, so a month with negative income still draws an
                // upward bar of that size; a zero height draws nothing.
                if (hP > 0)
                {
                    using var lgP = new LinearGradientBrush(
                        new PointF(xBase, baseY - hP), new PointF(xBase, baseY),
                        Color.FromArgb(60,160,100), Color.FromArgb(15,109,56));
                    g.FillRectangle(lgP, xBase, baseY - hP, barW, hP);
                }
                // Rashodi — crvena cijev
                float hR = (float)(Math.Abs(_rashodiMjesec[m]) / maxVal * chartH);
                if (hR > 0)
                {
                    // The expense bar sits 2 px to the right of the income bar, and its gradient
                    // spans only its own height.
                    using var lgR = new LinearGradientBrush(
                        new PointF(xBase+barW+2, baseY - hR), new PointF(xBase+barW+2, baseY),
                        Color.FromArgb(210,90,90), Color.FromArgb(163,45,45));
                    g.FillRectangle(lgR, xBase+barW+2, baseY - hR, barW, hR);
                }

                // Mjesec oznaka
                using var mF = new Font("Segoe UI", 7F);
                // Month labels come from a fixed array and sit 4 px below the baseline, whatever
                // the UI culture.
                g.DrawString(mNaz[m], mF, Brushes.Gray, xBase, baseY + 4);
            }

            // Legenda
            g.FillRectangle(new SolidBrush(Color.FromArgb(15,109,56)), x0+10, rc.Top+30, 14, 10);
            // The legend sits in the top band above the plot, at fixed offsets from x0.
            using var legF = new Font("Segoe UI", 7.5F);
            g.DrawString("Prihodi", legF, Brushes.DimGray, x0+28, rc.Top+28);
            g.FillRectangle(new SolidBrush(Color.FromArgb(163,45,45)), x0+90, rc.Top+30, 14, 10);
            g.DrawString("Rashodi", legF, Brushes.DimGray, x0+108, rc.Top+28);
        }

        // ── Mini grid ────────────────────────────────────────────────
        private DataGridView IzgradiMiniGrid()
        {
            // A read-only grid with no new-row line and no row headers; columns fill the grid
            // width, and callers bind a DataTable to it and adjust the columns afterwards.
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("Segoe UI", 8F),
                RowTemplate = { Height = 22 },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                    { BackColor = Color.FromArgb(248,249,252) },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(40,55,80),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                    Padding = new Padding(3)
                },
                EnableHeadersVisualStyles = false
            };
            return g;
        }

        // ── Helpers ──────────────────────────────────────────────────
        private Label HdrLbl(string t) => new Label
        {
            Text      = t,
            AutoSize  = true,
            ForeColor = Color.FromArgb(200,220,255),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin    = new Padding(4,6,2,0)
        };

        /// <summary>
        /// Returns 0 for anything Convert.ToDecimal rejects, including DBNull, so callers never
        /// need a null check on amounts.
        /// </summary>
        private static decimal ToD(object o)
        {
            try { return Convert.ToDecimal(o); }
            catch { return 0; }
        }
    }
}
