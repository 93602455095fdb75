/*
 * Builds a window that fills in the PDV-100 VAT return from ledger balances for a chosen period,
 * lets the user edit the input fields, and can post the resulting payable or refund back into the
 * ledger. Izracunaj runs two aggregate queries on dbo.GlavnaKnjiga, keeps the book output VAT in
 * _pdvIzlazKnjiga and writes the raw figures into the fields. Rekalkuli then derives fields 02,
 * 06, 10, 20, 30 and 31 from them, and it also runs whenever an editable field changes.
 * ProknjiziObavezu reads fields 30/31 and writes a 'PDV' journal of two lines through UbaciStavku,
 * which numbers lines from the shared _rbrPdv counter. The exports read the fields as they stand
 * on screen, so they include manual edits made since the last calculation.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// PDV-100 Obrazac — Prijava za PDV (Uprava za indirektno oporezivanje BiH).
    /// Automatski računa iz glavne knjige: promet, ulazni i izlazni PDV.
    /// </summary>
    public class FrmPdv100 : Form
    {
        /// <summary>
        /// The period used by Izracunaj, the exports and posting comes from dtpOd/dtpDo;
        /// PostaviPeriod overwrites both whenever month or year change, but the user can also pick
        /// other dates directly.
        /// </summary>
        private DateTimePicker dtpOd, dtpDo;
        private NumericUpDown  numMjesec, numGodina;
        private Panel          pnlObrazac;
        private Label          lblStatus;

        // PDV-100 polja
        private PdvPolje p01, p02, p03, p04, p05, p06;    // I — Promet i izlaz
        /// <summary>
        /// Field 10 is computed only, as 01 + 03 + 05.
        /// </summary>
        private PdvPolje p10;                              // Ukupni promet
        private PdvPolje p11, p12, p13, p14;              // II — Ulazni PDV
        /// <summary>
        /// Field 20 is computed only, as 12 + 14.
        /// </summary>
        private PdvPolje p20;                              // Ukupni pretporez
        /// <summary>
        /// p30 and p31 are mutually exclusive: at most one of them is non-zero after Rekalkuli.
        /// </summary>
        private PdvPolje p30, p31;                         // III — Razlika
        /// <summary>
        /// Credit balance of accounts 47/48 from the last Izracunaj; while it is positive, every
        /// Rekalkuli uses it for field 02 instead of 17% of field 01, until the next calculation
        /// replaces it.
        /// </summary>
        private decimal _pdvIzlazKnjiga;                   // PDV izlaz iz knjiga (47/48)

        public FrmPdv100()
        {
            Text = "Obračun PDV-a — Prijava PDV-100 (UIO BiH)";
            Size = new System.Drawing.Size(980, 820);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(240, 243, 248);
            // A failure to set the icon is swallowed so the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
        }

        /// <summary>
        /// Builds the toolbar, period filter, status bar and the scrollable return panel, then
        /// docks them.
        /// </summary>
        private void Izgradi()
        {
            // ─── Toolbar ───────────────────────────────────────────────────
            var pnlTool = new ToolStrip
            {
                BackColor = Color.White, GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(5), RenderMode = ToolStripRenderMode.System
            };
            // Toolbar buttons only route to the form's own handlers; Izracunaj is also reachable
            // from the filter bar button.
            TsBtn(pnlTool, "⟳  Izračunaj", Color.FromArgb(24, 95, 165))
                .Click += (s, e) => Izracunaj();
            TsBtn(pnlTool, "📊  Export u Excel", Color.FromArgb(0, 128, 0))
                .Click += (s, e) => ExportExcel();
            TsBtn(pnlTool, "📄  Export u PDF", Color.FromArgb(180, 0, 0))
                .Click += (s, e) => ExportPdf();
            TsBtn(pnlTool, "✔  Proknji PDV obavezu", Color.FromArgb(80, 40, 120))
                .Click += (s, e) => ProknjiziObavezu();
            // Toolbar — dijagnostika
            pnlTool.Items.Add(new ToolStripSeparator());
            TsBtn(pnlTool, "🔍 Dijagnoza konta", Color.FromArgb(100, 60, 160), Color.White)
                .Click += (s, e) => DijagnozaKonta();
            pnlTool.Items.Add(new ToolStripSeparator());
            TsBtn(pnlTool, "⊠  Zatvori", Color.FromArgb(60, 60, 60))
                .Click += (s, e) => Close();

            // ─── Filter bar ────────────────────────────────────────────────
            var pnlFilter = new Panel
            {
                Dock = DockStyle.Top, Height = 52, BackColor = Color.White,
                Padding = new Padding(12, 10, 12, 8)
            };
            // Draws a one-pixel divider along the bottom edge of the filter bar on every repaint.
            pnlFilter.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)),
                    0, pnlFilter.Height - 1, pnlFilter.Width, pnlFilter.Height - 1);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, AutoSize = true
            };

            flow.Controls.Add(Lbl("Porezni period (Mjesec):"));
            numMjesec = new NumericUpDown
            {
                Minimum = 1, Maximum = 12, Width = 55,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            // Defaults to the previous month's number, with January wrapping to 12; the year
            // picker is set separately below.
            numMjesec.Value = DateTime.Today.Month == 1 ? 12 : DateTime.Today.Month - 1;
            // The handler is attached after the initial Value, because dtpOd/dtpDo do not exist
            // yet and PostaviPeriod would dereference them.
            numMjesec.ValueChanged += (s, e) => PostaviPeriod();
            flow.Controls.Add(numMjesec);

            flow.Controls.Add(Lbl(" / Godina:"));
            numGodina = new NumericUpDown
            {
                Minimum = 2000, Width = 75,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            // Maximum is raised before Value is assigned, since assigning a Value outside
            // Minimum..Maximum throws ArgumentOutOfRangeException.
            numGodina.Maximum = DateTime.Now.Year;
            numGodina.Value   = DateTime.Now.Year;
            // Same ordering as the month picker: the initial Value is set before the handler
            // exists.
            numGodina.ValueChanged += (s, e) => PostaviPeriod();
            flow.Controls.Add(numGodina);

            flow.Controls.Add(Razmak(20));
            flow.Controls.Add(Lbl("Od:"));
            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100 };
            flow.Controls.Add(dtpOd);
            flow.Controls.Add(Lbl("Do:"));
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100 };
            flow.Controls.Add(dtpDo);
            flow.Controls.Add(Razmak(16));

            var btnIzracunaj = new Button
            {
                Text = "⟳  Izračunaj", AutoSize = true,
                BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnIzracunaj.FlatAppearance.BorderSize = 0;
            btnIzracunaj.Click += (s, e) => Izracunaj();
            flow.Controls.Add(btnIzracunaj);

            pnlFilter.Controls.Add(flow);
            // Called once the date pickers exist, so they start on the default month's first and
            // last day.
            PostaviPeriod();

            // ─── Status bar ────────────────────────────────────────────────
            var pnlStatus = new Panel
            {
                Dock = DockStyle.Bottom, Height = 24,
                BackColor = Color.FromArgb(24, 95, 165),
                Padding = new Padding(8, 3, 8, 0)
            };
            lblStatus = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "  Odaberite porezni period i kliknite Izračunaj"
            };
            pnlStatus.Controls.Add(lblStatus);

            // ─── Obrazac panel ─────────────────────────────────────────────
            var pnlHost = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Color.FromArgb(240, 243, 248)
            };

            // Fixed-width panel inside an AutoScroll host; its height is recalculated by
            // IzgradiObrazac from the rows it adds.
            pnlObrazac = new Panel
            {
                Width  = 860, Height = 650,
                BackColor = Color.White, Left = 20, Top = 20
            };
            // The form title and period text are painted rather than built from controls, so they
            // refresh with each repaint.
            pnlObrazac.Paint += PnlObrazac_Paint;
            IzgradiObrazac();

            pnlHost.Controls.Add(pnlObrazac);

            // The Fill host is added first so the bars added after it claim their edges before it
            // takes the remaining space; the toolbar, added last, sits above the filter bar.
            Controls.Add(pnlHost);
            Controls.Add(pnlStatus);
            Controls.Add(pnlFilter);
            Controls.Add(pnlTool);
        }

        // ─── Ucrtaj PDV-100 obrazac ────────────────────────────────────────
        private void IzgradiObrazac()
        {
            // Column X positions are captured by the local functions Sekcija and Red below, so all
            // rows share one grid.
            int col1X = 20;    // Naziv
            int col2X = 360;   // Broj polja
            int col3X = 500;   // Iznos
            // Rows start at 90 to leave room for the painted header (10–60) and the column
            // captions at 68; each Red advances posY by rowH (32), each Sekcija by 28.
            int posY   = 90;
            int rowH   = 32;

            // ── I ODJELJAK ──────────────────────────────────────────────────
            Sekcija("  I. PROMET I PORESKI OBRAČUN", ref posY);

            // The third argument makes the text box read-only; read-only rows are calculated,
            // editable rows are input.
            p01 = Red("01", "Promet oporeziv po stopi 17%", false,    ref posY);
            p02 = Red("02", "PDV obračunat na red. 01 (17%)", true,   ref posY);
            p03 = Red("03", "Promet oporeziv po stopi 0%", false,     ref posY);
            p04 = Red("04", "Oslobođeni promet bez prava odbitka", false, ref posY);
            p05 = Red("05", "Uvoz oporezive robe", false,             ref posY);
            p06 = Red("06", "PDV na uvoz (red. 05 × 17%)", true,      ref posY);
            posY += 4;

            // ── II ODJELJAK ULAZNI PDV ───────────────────────────────────────
            Sekcija("  II. ULAZ — PRAVO NA ODBITAK PRETPOREZA", ref posY);

            p11 = Red("11", "Nabavke za punu odbitnost", false,       ref posY);
            p12 = Red("12", "PDV — puna odbitnost (pretporez)", false, ref posY);
            p13 = Red("13", "Nabavke za djelimičnu odbitnost", false, ref posY);
            p14 = Red("14", "PDV — djelimična odbitnost", false,      ref posY);
            posY += 4;

            // ── III REKAPITULACIJA ──────────────────────────────────────────
            Sekcija("  III. REKAPITULACIJA", ref posY);

            // Rows 10 and 20 appear after section II although numbered lower: screen order follows
            // the order of Red calls, not field numbers.
            p10 = Red("10", "Ukupni oporezivi promet (01+03+05)", true, ref posY);
            p20 = Red("20", "Ukupni pretporez (12+14)", true,           ref posY);
            posY += 8;

            // The custom tint only shows because zastita is true; editable rows always get a white
            // background.
            p30 = Red("30", "PDV ZA UPLATU  (02+06 − 20), ako > 0", true,
                      ref posY, Color.FromArgb(255, 245, 220));
            p31 = Red("31", "PDV ZA POVRAT  (20 − 02 − 06), ako > 0", true,
                      ref posY, Color.FromArgb(220, 245, 255));

            // ── Koloni zaglavlja tabele (Polje | Iznos) ───────────────────
            pnlObrazac.Controls.Add(new Label
            {
                Text = "Polje", Left = col2X, Top = 68, Width = 35, Height = 18,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 100, 120), TextAlign = ContentAlignment.MiddleCenter
            });
            pnlObrazac.Controls.Add(new Label
            {
                Text = "Iznos (KM)", Left = col3X, Top = 68, Width = 140, Height = 18,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 100, 120), TextAlign = ContentAlignment.MiddleRight
            });

            // Razređi obrazac
            pnlObrazac.Height = posY + 40;

            // Polja za unos ostaju editabilna (01, 03, 04, 05, 11-14)
            foreach (var p in new[] { p01, p03, p04, p05, p11, p12, p13, p14 })
            {
                // These fields were already created editable; the loop restates it and attaches
                // recalculation.
                p.TxtIznos.ReadOnly = false;
                // Recalculation is hooked only to editable fields, and Rekalkuli writes only into
                // read-only ones, so its own writes do not re-enter it.
                p.TxtIznos.TextChanged += (s, e) => Rekalkuli();
            }

            // ── Lokalne pomoćne funkcije ──────────────────────────────────
            void Sekcija(string naziv, ref int posY)
            {
                // A 22-pixel dark section bar spanning the panel width; posY then moves 28 down,
                // leaving a small gap before the first row.
                var lbl = new Label
                {
                    Text = naziv, Left = col1X, Top = posY + 4, Width = 820, Height = 22,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(40, 55, 80),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(8, 0, 0, 0)
                };
                pnlObrazac.Controls.Add(lbl);
                posY += 28;
            }

            // Creates one row (caption, field number, amount box, bottom separator) at posY and
            // returns a PdvPolje pairing the number with its text box.
            PdvPolje Red(string brPolja, string naziv, bool zastita, ref int posY,
                         Color? bojaPozadine = null)
            {
                var lblNaziv = new Label
                {
                    Text = naziv, Left = col1X, Top = posY + 5, Width = 330, Height = 22,
                    Font = new Font("Segoe UI", 8.5F),
                    ForeColor = Color.FromArgb(40, 40, 60)
                };
                var lblBroj = new Label
                {
                    Text = brPolja, Left = col2X, Top = posY + 5, Width = 35, Height = 22,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(24, 95, 165),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                // Every amount starts as "0,00", so fields read before any calculation hold zero.
                var txt = new TextBox
                {
                    Left = col3X, Top = posY + 4, Width = 140, Height = 24,
                    ReadOnly = zastita,
                    TextAlign = HorizontalAlignment.Right,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    Text = "0,00",
                    BackColor = zastita ? (bojaPozadine ?? Color.FromArgb(245, 248, 255)) : Color.White
                };
                pnlObrazac.Controls.Add(lblNaziv);
                pnlObrazac.Controls.Add(lblBroj);
                pnlObrazac.Controls.Add(txt);

                // Donji separator
                var sep = new Panel
                {
                    Left = col1X, Top = posY + rowH - 1, Width = 820, Height = 1,
                    BackColor = Color.FromArgb(220, 225, 235)
                };
                pnlObrazac.Controls.Add(sep);

                // Advances by the row height; the separator above sits on the last pixel of this
                // row.
                posY += rowH;
                return new PdvPolje { BrPolja = brPolja, TxtIznos = txt };
            }
        }

        // ─── Paint obrazca ────────────────────────────────────────────────
        private void PnlObrazac_Paint(object sender, PaintEventArgs e)
        {
            // Repaints the blue header and the outer frame; the frame height follows
            // pnlObrazac.Height, set from the last row.
            var g = e.Graphics;

            // Zaglavlje obrasca
            g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), 20, 10, 820, 50);
            using (var f = new Font("Segoe UI", 13F, FontStyle.Bold))
                g.DrawString("PRIJAVA POREZA NA DODANU VRIJEDNOST — PDV-100",
                    f, Brushes.White, 30f, 18f);
            // The period shown is the month/year of dtpOd only, even when dtpDo lies in another
            // month.
            using (var f2 = new Font("Segoe UI", 8.5F))
                g.DrawString($"Uprava za indirektno oporezivanje BiH  ·  " +
                    $"Period: {dtpOd.Value:MM/yyyy}",
                    f2, Brushes.White, 30f, 42f);

            // Vanjski okvir sekciji
            using (var pen = new Pen(Color.FromArgb(200, 210, 230)))
                g.DrawRectangle(pen, 20, 10, 820, pnlObrazac.Height - 20);
        }

        // ─── Izračunaj iz glavne knjige ────────────────────────────────────
        private void Izracunaj()
        {
            // Only the date part of both pickers is passed to SQL, so the BETWEEN bounds are
            // midnight values.
            var od = dtpOd.Value.Date;
            var @do = dtpDo.Value.Date;
            lblStatus.Text = "Računam PDV...";
            // Lets the status label repaint before the blocking queries run on the UI thread.
            Application.DoEvents();

            // Both queries subtract journals of type ZAK and PDV, so journals written by
            // ProknjiziObavezu are not counted back into a later calculation; rows with journal
            // number 0 are also left out.
            try
            {
                // — Izlazni PDV: konta 47x (PDV izlaz) — saldo P-D (kreditni saldo) —
                // Promet: prihodi klase 6 (BiH konti 6xxx); Oslobodeni: konta 63/64
                string sqlIzlaz = @"
                    SELECT
                        -- PDV izlaz: konta 47x (PDV po izlaznim fakturama)
                        SUM(CASE WHEN LEFT(LTRIM(RTRIM(gk.konto)),2) IN ('47','48')
                                  AND gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                                 THEN gk.potrazuje - gk.duguje ELSE 0 END)           AS PdvIzlaz,
                        -- Promet: prihodi klase 6 (BiH kontni okvir 5=rashodi, 6=prihodi)
                        -- Uzimamo saldo konta klase 6 = potrazuje - duguje (kreditan konto)
                        SUM(CASE WHEN LEFT(LTRIM(RTRIM(gk.konto)),1)='6'
                                  AND gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                                 THEN gk.potrazuje - gk.duguje ELSE 0 END)           AS PrometOsn,
                        -- Promet po nultoj stopi - konta 63x ili s oznakom 0%
                        SUM(CASE WHEN LEFT(LTRIM(RTRIM(gk.konto)),2) IN ('63','64')
                                  AND gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                                 THEN gk.potrazuje - gk.duguje ELSE 0 END)           AS PrometNulta
                    FROM dbo.GlavnaKnjiga gk
                    LEFT JOIN dbo.Konta ko ON ko.konto = gk.konto
                    WHERE gk.datnal BETWEEN @od AND @do
                      AND gk.brnal NOT IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL IN ('ZAK','PDV'))";

                // Output query: credit balance (potrazuje − duguje) of accounts starting 47/48 as
                // output VAT, of class 6 as taxable turnover, and of 63/64 as zero-rate turnover;
                // account codes are trimmed before prefix tests.
                var dtOut = DatabaseManager.Instance.IzvrsiUpit(sqlIzlaz,
                    new[] { new SqlParameter("@od", od), new SqlParameter("@do", @do) });

                // Zeros stand when no row comes back, and ToD turns NULL sums of an empty period
                // into 0. Accounts 63/64 also start with 6, so they sit inside PrometOsn and the
                // positive zero-rate part is subtracted next: class 6 balance 10,000 with 2,000 on
                // 63x gives field 01 8,000 and field 03 2,000.
                decimal pdvIzlaz = 0, prometOsn = 0, prometNulta = 0;
                if (dtOut.Rows.Count > 0)
                {
                    pdvIzlaz    = ToD(dtOut.Rows[0]["PdvIzlaz"]);
                    prometOsn   = ToD(dtOut.Rows[0]["PrometOsn"]);
                    prometNulta = ToD(dtOut.Rows[0]["PrometNulta"]);
                }

                // Ne računaj PDV na samo nulti promet
                if (prometNulta > 0)
                    prometOsn -= prometNulta;

                // — Ulazni PDV: konta 27x (pretporez / PDV na ulaznim) —
                // I prometa (nabavke) i PDV-a iz istih konata
                string sqlUlaz = @"
                    SELECT
                        -- Pretporez: konta 27x ili opis sadrzi 'pretporez'/'PDV' na ulanom kontu
                        SUM(CASE WHEN (LEFT(LTRIM(RTRIM(gk.konto)),2)='27'
                                   OR (ko.opis LIKE '%pretporez%' OR ko.opis LIKE '%Pretporez%'))
                                  AND gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                                 THEN gk.duguje - gk.potrazuje ELSE 0 END)           AS Pretporez,
                        -- Nabavke: roba i materijal klase 1, rashodi klase 5 (bez PDV konta)
                        SUM(CASE WHEN LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('1','5')
                                  AND LEFT(LTRIM(RTRIM(gk.konto)),2) NOT IN ('47','48','27')
                                  AND gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                                 THEN gk.duguje - gk.potrazuje ELSE 0 END)           AS NabavkeUlaz
                    FROM dbo.GlavnaKnjiga gk
                    LEFT JOIN dbo.Konta ko ON ko.konto = gk.konto
                    WHERE gk.datnal BETWEEN @od AND @do
                      AND gk.brnal NOT IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL IN ('ZAK','PDV'))";

                // Input query on debit balance (duguje − potrazuje): Pretporez sums accounts
                // starting 27 plus accounts whose chart description contains "pretporez";
                // NabavkeUlaz sums classes 1 and 5. Same period and journal exclusions as the
                // output query.
                var dtInc = DatabaseManager.Instance.IzvrsiUpit(sqlUlaz,
                    new[] { new SqlParameter("@od", od), new SqlParameter("@do", @do) });

                decimal pretporez = 0, nabavke = 0;
                if (dtInc.Rows.Count > 0)
                {
                    pretporez = ToD(dtInc.Rows[0]["Pretporez"]);
                    nabavke   = ToD(dtInc.Rows[0]["NabavkeUlaz"]);
                }

                // — Popuni PDV-100 polja —
                _pdvIzlazKnjiga = pdvIzlaz;
                // _pdvIzlazKnjiga is assigned just before this, so any Rekalkuli triggered while
                // the fields are filled already uses this period's book value.
                p01.PostaviIznos(prometOsn);
                // Field 02 is first 17% of the base (8,000 → 1,360.00) and is replaced by the
                // 47/48 book balance when that is positive, the same rule Rekalkuli applies.
                p02.PostaviIznos(Math.Round(prometOsn * 0.17m, 2));
                if (pdvIzlaz > 0) p02.PostaviIznos(pdvIzlaz);
                // Fields 04, 05, 13 and 14 are not touched here and keep whatever the user typed;
                // Rekalkuli then derives the totals from everything on screen.
                p03.PostaviIznos(prometNulta);
                p11.PostaviIznos(nabavke);
                p12.PostaviIznos(pretporez);

                // — Rekalkuliši I rekapitulaciju —
                Rekalkuli();

                // The status line shows the raw query sums, not the possibly edited field values.
                lblStatus.Text = $"PDV obračunat za period {od:dd.MM.yyyy} – {@do:dd.MM.yyyy} · " +
                    $"Izlaz: {pdvIzlaz:#,##0.00} KM · Pretporez: {pretporez:#,##0.00} KM";
            }
            catch (Exception ex)
            {
                // Any database or conversion error leaves the fields as they were before the
                // click.
                MessageBox.Show($"Greška:\n{ex.Message}", "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Greška.";
            }
        }

        // ─── Dijagnoza: ispiši sva konta s iznosima za period ─────────────
        private void DijagnozaKonta()
        {
            try
            {
                // Diagnosis uses the month and year pickers, not dtpOd/dtpDo, so it always covers
                // a whole calendar month even after the dates were edited by hand.
                int god = (int)numGodina.Value;
                int mje = (int)numMjesec.Value;
                var od = new DateTime(god, mje, 1);
                // The last day is the first of the next month minus one day: month 2 of a leap
                // year yields the 29th.
                var @do = od.AddMonths(1).AddDays(-1);

                // Per-account totals for classes 2, 4, 5, 6 and 7, with the same journal-number
                // and date filters as Izracunaj but without excluding ZAK or PDV journals, so its
                // balances can differ from the calculation.
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
                    SELECT
                        LTRIM(RTRIM(gk.konto))          AS Konto,
                        LEFT(LTRIM(RTRIM(gk.konto)),1)  AS Klasa,
                        LEFT(LTRIM(RTRIM(gk.konto)),2)  AS [Kl2],
                        ISNULL(k.opis,'')               AS Opis,
                        CAST(SUM(gk.duguje)    AS decimal(18,2)) AS Duguje,
                        CAST(SUM(gk.potrazuje) AS decimal(18,2)) AS Potrazuje,
                        CAST(SUM(gk.potrazuje-gk.duguje) AS decimal(18,2)) AS [Saldo P-D],
                        COUNT(*) AS Br
                    FROM dbo.GlavnaKnjiga gk
                    LEFT JOIN dbo.Konta k ON k.konto=gk.konto
                    WHERE gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                      AND LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('4','5','6','2','7')
                    GROUP BY LTRIM(RTRIM(gk.konto)),k.opis
                    ORDER BY LTRIM(RTRIM(gk.konto))",
                    new[] {
                        new System.Data.SqlClient.SqlParameter("@od", od),
                        new System.Data.SqlClient.SqlParameter("@do", @do)
                    });

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"=== DIJAGNOZA KONTA za {od:MM.yyyy} ===");
                sb.AppendLine($"Period: {od:dd.MM.yyyy} – {@do:dd.MM.yyyy}");
                // Fixed-width columns (negative widths left-align) line up because the dialog uses
                // the monospaced Consolas font.
                sb.AppendLine($"{"Konto",-12} {"Klasa",-6} {"Opis",-30} {"Duguje",14} {"Potražuje",14} {"Saldo P-D",14}");
                sb.AppendLine(new string('-', 100));
                foreach (System.Data.DataRow r in dt.Rows)
                    sb.AppendLine($"{r["Konto"],-12} {r["Klasa"],-6} {r["Opis"].ToString(),-30} " +
                        $"{r["Duguje"],14:#,##0.00} {r["Potrazuje"],14:#,##0.00} {r["Saldo P-D"],14:#,##0.00}");
                sb.AppendLine(new string('-', 100));
                // The legend names which prefix feeds which PDV-100 field, matching the queries in
                // Izracunaj.
                sb.AppendLine("KONTA PO KLASAMA:");
                sb.AppendLine("  Klasa 5 = Rashodi / nabavke");
                sb.AppendLine("  Klasa 6 = Prihodi (promet)  → PDV-100 polje 01");
                sb.AppendLine("  Klasa 47/48 = PDV izlaz     → PDV-100 polje 02");
                sb.AppendLine("  Klasa 27 = Pretporez/PDV ulaz → PDV-100 polje 12");

                var frm = new Form
                {
                    Text = "Dijagnoza konta za PDV",
                    Size = new System.Drawing.Size(1000, 560),
                    StartPosition = FormStartPosition.CenterParent,
                    Font = new System.Drawing.Font("Consolas", 8.5F)
                };
                var rt = new RichTextBox
                {
                    Dock = DockStyle.Fill, ReadOnly = true,
                    BackColor = Color.FromArgb(250, 252, 255),
                    Text = sb.ToString()
                };
                frm.Controls.Add(rt);
                // Shown modally and owned by this form, so the return stays blocked until it is
                // closed.
                frm.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show("Greška: " + ex.Message); }
        }

        // ─── Rekalkuli redove 10, 20, 30, 31 ──────────────────────────────
        private void Rekalkuli()
        {
            // r02 and r06 read here are superseded below once fields 02 and 06 are rewritten.
            decimal r01 = p01.DajIznos();
            decimal r02 = p02.DajIznos();
            decimal r03 = p03.DajIznos();
            decimal r05 = p05.DajIznos();
            decimal r06 = p06.DajIznos();
            decimal r12 = p12.DajIznos();
            decimal r14 = p14.DajIznos();

            // Ažuriraj 02 (iz knjiga, inače 17% od 01) i 06 kao 17% od 05
            p02.PostaviIznos(_pdvIzlazKnjiga > 0 ? _pdvIzlazKnjiga : Math.Round(r01 * 0.17m, 2));
            // Import VAT is always 17% of field 05, rounded to two places: 1,000 → 170.00.
            p06.PostaviIznos(Math.Round(r05 * 0.17m, 2));
            // Both are re-read after writing, so the totals use the values as the fields now hold
            // them.
            r02 = p02.DajIznos();
            r06 = p06.DajIznos();

            // Example: 01 = 8,000, 03 = 2,000, 05 = 1,000 gives field 10 = 11,000.
            decimal r10 = r01 + r03 + r05;
            decimal r20 = r12 + r14;
            // Positive means payable, negative means refund: 1,360 + 170 − 1,200 = 330 puts 330 in
            // field 30 and 0 in 31; with pretporez 2,000 the difference is −470 and field 31 gets
            // 470.
            decimal razlika = r02 + r06 - r20;

            p10.PostaviIznos(r10);
            p20.PostaviIznos(r20);
            // A zero difference leaves both fields at 0, which ProknjiziObavezu treats as nothing
            // to post.
            p30.PostaviIznos(razlika > 0 ? razlika : 0);
            p31.PostaviIznos(razlika < 0 ? Math.Abs(razlika) : 0);

            // Boje rezultata
            p30.TxtIznos.ForeColor = p30.DajIznos() > 0
                ? Color.FromArgb(163, 45, 45) : Color.FromArgb(60, 60, 80);
            // Red marks an amount to pay, green a refund; a zero field returns to the neutral
            // grey.
            p31.TxtIznos.ForeColor = p31.DajIznos() > 0
                ? Color.FromArgb(15, 109, 56) : Color.FromArgb(60, 60, 80);
        }

        // ─── Proknji PDV obavezu ───────────────────────────────────────────
        private void ProknjiziObavezu()
        {
            // Works from the fields as displayed, including manual edits, not from a fresh query.
            decimal pdvZaUplatu = p30.DajIznos();
            decimal pdvZaPovrat = p31.DajIznos();

            // Field 30 wins when positive; otherwise the refund branch is used.
            if (pdvZaUplatu <= 0 && pdvZaPovrat <= 0)
            {
                MessageBox.Show("Nema PDV obaveze za knjiženje.", "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the payable branch lists accounts in the prompt; the refund prompt shows the
            // amount alone.
            string poruka = pdvZaUplatu > 0
                ? $"Proknjižiti PDV za uplatu: {pdvZaUplatu:#,##0.00} KM?\n\n" +
                  $"Duguje: 2700 (Pretporez)\nPotražuje: 4700 (Obaveze za PDV)"
                : $"Proknjižiti PDV za povrat: {pdvZaPovrat:#,##0.00} KM?";

            if (MessageBox.Show(poruka, "Potvrda",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // BeginTransaction needs an open connection, so this relies on GetConnection
                // returning one already opened.
                using (var conn = DatabaseManager.Instance.GetConnection())
                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        // Sljedeći broj naloga i zaglavlje, kao kod svih naloga
                        int brNal;
                        // TABLOCKX with HOLDLOCK keeps an exclusive table lock until commit or
                        // rollback, so two concurrent postings cannot take the same next number;
                        // an empty table yields 1.
                        using (var c = new SqlCommand(
                            "SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX,HOLDLOCK)",
                            conn, tran))
                        {
                            brNal = Convert.ToInt32(c.ExecuteScalar());
                        }

                        // Line numbers restart at 1 for each new journal; UbaciStavku increments
                        // this counter, so the two lines get 1 and 2.
                        _rbrPdv = 1;

                        // The header description uses the month of dtpOd, while the journal date
                        // is the date of dtpDo.
                        string opis = $"Obračun PDV-a {dtpOd.Value:MM/yyyy}";
                        // Type 'PDV' is what makes Izracunaj skip this journal in later
                        // calculations.
                        using (var c = new SqlCommand(
                            "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC) VALUES(@b,@d,@o,'PDV',0)",
                            conn, tran))
                        {
                            c.Parameters.AddWithValue("@b", brNal);
                            c.Parameters.AddWithValue("@d", dtpDo.Value.Date);
                            c.Parameters.AddWithValue("@o", opis);
                            c.ExecuteNonQuery();
                        }
                        // Shared by both UbaciStavku calls; only the parameter values differ
                        // between lines.
                        string sql  = @"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,konto,duguje,potrazuje,datnal,opis)
                                    VALUES(@br,@rbr,@k,@d,@p,@dat,@op)";

                        // Both branches write one debit and one credit line of equal amount, so
                        // the journal balances.
                        if (pdvZaUplatu > 0)
                        {
                            // Pretporez (2700) — duguje; Obaveza (4700) — potražuje
                            UbaciStavku(conn, tran, sql, "2700", pdvZaUplatu, 0,
                                dtpDo.Value, brNal, opis);
                            // Payable case: the same amount is credited to 4700 that was debited
                            // to 2700.
                            UbaciStavku(conn, tran, sql, "4700", 0, pdvZaUplatu,
                                dtpDo.Value, brNal, opis);
                        }
                        else
                        {
                            // Povrat PDV (2710) — duguje; Pretporez (2700) — potražuje
                            UbaciStavku(conn, tran, sql, "2710", pdvZaPovrat, 0,
                                dtpDo.Value, brNal, opis);
                            // Refund case: 2710 is debited and 2700 credited with the refund
                            // amount.
                            UbaciStavku(conn, tran, sql, "2700", 0, pdvZaPovrat,
                                dtpDo.Value, brNal, opis);
                        }

                        // Header and both lines become visible together; a failure before this
                        // undoes all three.
                        tran.Commit();
                        MessageBox.Show("PDV obaveza proknjižena!", "Uspjeh",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        lblStatus.Text = $"PDV nalog {brNal} proknjižen — {dtpDo.Value:dd.MM.yyyy}.";
                    }
                    catch
                    {
                        // Rolls back the header and any lines already written, then rethrows so
                        // the outer handler shows the message.
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Greška:\n{ex.Message}", "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Line counter shared between ProknjiziObavezu and UbaciStavku; it is only meaningful
        /// after the reset inside a posting.
        /// </summary>
        private int _rbrPdv = 1;

        /// <summary>
        /// Inserts one ledger line in the caller's transaction; the line number is taken from
        /// _rbrPdv and the counter advanced afterwards.
        /// </summary>
        private void UbaciStavku(SqlConnection conn, SqlTransaction tran,
            string sql, string konto, decimal dug, decimal pot,
            DateTime dat, int brNal, string opis)
        {
            using (var cmd = new SqlCommand(sql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@br",  brNal);
                // Post-increment: the first call after the reset writes 1 and leaves 2 for the
                // next.
                cmd.Parameters.AddWithValue("@rbr", _rbrPdv++);
                cmd.Parameters.AddWithValue("@k",   konto);
                cmd.Parameters.AddWithValue("@d",   dug);
                cmd.Parameters.AddWithValue("@p",   pot);
                cmd.Parameters.AddWithValue("@dat", dat);
                cmd.Parameters.AddWithValue("@op",  opis);
                cmd.ExecuteNonQuery();
            }
        }

        // ─── Export ────────────────────────────────────────────────────────
        private void ExportExcel()
        {
            // The sheet and header carry the month of dtpOd only.
            var dt = SagradiDataTable();
            ExportHelper.ExportujExcel(dt,
                $"PDV-100 {dtpOd.Value:MM-yyyy}",
                new[] { $"Period: {dtpOd.Value:MM/yyyy}", "UIO BiH" });
        }

        /// <summary>
        /// The PDF header shows the full date range, unlike the Excel export.
        /// </summary>
        private void ExportPdf()
        {
            var dt = SagradiDataTable();
            ExportHelper.ExportujPDF(dt,
                $"Prijava PDV-100 — {dtpOd.Value:MM/yyyy}",
                new[] { $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}", "UIO BiH" });
        }

        /// <summary>
        /// One row per field, ordered by field number (10 after 06, 20 after 14), not in the
        /// on-screen order where 10 and 20 follow section II.
        /// </summary>
        private DataTable SagradiDataTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("Polje",  typeof(string));
            dt.Columns.Add("Naziv",  typeof(string));
            dt.Columns.Add("Iznos",  typeof(decimal));

            // Local helper reading the current amount of a field at the time of export.
            void Dod(PdvPolje p, string naziv) =>
                dt.Rows.Add(p.BrPolja, naziv, p.DajIznos());

            Dod(p01, "Promet oporeziv 17%");
            Dod(p02, "PDV obračunat (17%)");
            Dod(p03, "Promet po stopi 0%");
            Dod(p04, "Oslobođeni promet");
            Dod(p05, "Uvoz oporeziv");
            Dod(p06, "PDV na uvoz");
            Dod(p10, "Ukupni oporezivi promet");
            Dod(p11, "Nabavke — puna odbitnost");
            Dod(p12, "Pretporez — puna odbitnost");
            Dod(p13, "Nabavke — djelimična odbitnost");
            Dod(p14, "Pretporez — djelimična odbitnost");
            Dod(p20, "Ukupni pretporez");
            Dod(p30, "PDV ZA UPLATU");
            Dod(p31, "PDV ZA POVRAT");
            return dt;
        }

        // ─── Pomoćne ──────────────────────────────────────────────────────
        private void PostaviPeriod()
        {
            // Month is limited to 1–12 by its picker, so both constructors get valid arguments;
            // DaysInMonth handles leap years.
            int god = (int)numGodina.Value, mje = (int)numMjesec.Value;
            dtpOd.Value = new DateTime(god, mje, 1);
            dtpDo.Value = new DateTime(god, mje, DateTime.DaysInMonth(god, mje));
        }

        /// <summary>
        /// Any value that cannot be converted, such as DBNull from a SUM over no rows, becomes 0
        /// instead of throwing.
        /// </summary>
        private decimal ToD(object o) { try { return Convert.ToDecimal(o); } catch { return 0; } }

        /// <summary>
        /// Adds a bold coloured button to the strip and returns it so the caller can attach Click;
        /// text defaults to white.
        /// </summary>
        private ToolStripButton TsBtn(ToolStrip ts, string tekst, Color boja,
                                      Color? foreColor = null)
        {
            var btn = new ToolStripButton(tekst)
            {
                BackColor = boja,
                ForeColor = foreColor ?? Color.White,
                Font      = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin    = new Padding(3, 2, 3, 2),
                Padding   = new Padding(10, 4, 10, 4)
            };
            ts.Items.Add(btn);
            return btn;
        }

        /// <summary>
        /// The top margin of 6 lines the label text up with the adjacent pickers in the flow panel.
        /// </summary>
        private Label Lbl(string t) => new Label
        {
            Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 6, 4, 0)
        };

        /// <summary>
        /// A one-pixel-high blank panel used only as horizontal spacing of width w in the flow
        /// layout.
        /// </summary>
        private Panel Razmak(int w) => new Panel { Width = w, Height = 1 };
    }
}
