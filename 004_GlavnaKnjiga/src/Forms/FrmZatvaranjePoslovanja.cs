////////////////////////////////////////////////////////////////////
///
/// FILE:    Forms/FrmZatvaranjePoslovanja.cs
///
/// FUNKCIJA: Zatvaranje poslovne godine
///   1. Zatvaranje prihoda (klasa 6): spis na konto 790
///   2. Zatvaranje rashoda (klasa 5): spis na konto 790
///   3. Prijenos rezultata: 790 → 340 (dobitak) ili 790 → 350 (gubitak)
///   4. Simulacija prije stvarnog knjiženja
///   4z. Atomarno knjiženje: nalog + stavke u jednoj transakciji
///
/// EVIDENTNI NALOG USKLAĐEN:
///   - OpisNaloga.TIPNAL = 'ZAK'
///   - GlavnaKnjiga: brnal, rbr, datnal, konto, TipAnalitike,
///     analitika, duguje, potrazuje, brojdok, opis
///   - Tablice: dbo.GlavnaKnjiga, dbo.OpisNaloga, dbo.Konta
///
///////////////////////////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    /// <summary>
    /// Window for closing a business year. It loads the year's class 5 and 6 balances into a grid,
    /// then builds a balanced closing nalog from those rows, which is either shown as a simulation
    /// or written to OpisNaloga and GlavnaKnjiga in one transaction.
    /// </summary>
    public class FrmZatvaranjePoslovanja : Form
    {
        // ── Kontrole ─────────────────────────────────────────────────
        private NumericUpDown numGodina;
        /// <summary>
        /// The three account text boxes start with the values of the matching fields below. Each
        /// time the closing runs, their trimmed text is read back into those fields.
        /// </summary>
        private TextBox txtKontoRez;
        private TextBox txtKontoDob;
        private TextBox txtKontoGub;
        private TextBox txtOpis;
        private DataGridView gridPregled;
        private Label   lblRezultat;
        private Label   lblStatus;
        private Panel   pnlSummary;
        private CheckBox chkSimulacija;

        /// <summary>
        /// Default result, profit and loss accounts. They only seed the text boxes, and
        /// IzvrsiZatvaranje overwrites them with whatever the boxes hold.
        /// </summary>
        private string _kontoRezultat = "790";
        private string _kontoDobitak  = "340";
        private string _kontoGubitak  = "350";

        /// <summary>
        /// Rows of the last loaded preview. UcitajPregled replaces this table and the grid binds to
        /// it. ObojiVrstu reads it by grid row index, and IzvrsiZatvaranje builds its lines from it
        /// without querying again.
        /// </summary>
        private DataTable _stavke = new DataTable();

        // ── Konstruktor ───────────────────────────────────────────────
        public FrmZatvaranjePoslovanja()
        {
            Text = "Zatvaranje poslovne godine";
            // Size and centring apply only when the window is restored, because it opens
            // maximized.
            Size = new Size(1100, 780);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9f);
            // Any error while setting the icon is swallowed, so the form still opens without it.
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            // Izgradi creates every control the event handlers touch, so it must finish before any
            // handler can run.
            Izgradi();
        }

        // ═════════════ IZGRADNJA UI ════════════════════════════════════
        private void Izgradi()
        {
            // Toolbar
            var toolStrip = new ToolStrip
            {
                BackColor    = Color.White,
                GripStyle    = ToolStripGripStyle.Hidden,
                Padding      = new Padding(5),
                RenderMode   = ToolStripRenderMode.System
            };
            // These toolbar buttons repeat the two action buttons in the filter row and call the
            // same methods.
            TsBtn(toolStrip, "⟳  Učitaj pregled",
                Color.FromArgb(24, 95, 165), Color.White)
                .Click += (s, e) => UcitajPregled();
            TsBtn(toolStrip, "✔  Zatvori godinu",
                Color.FromArgb(15, 109, 56), Color.White)
                .Click += (s, e) => IzvrsiZatvaranje();
            toolStrip.Items.Add(new ToolStripSeparator());
            TsBtn(toolStrip, "⊠  Zatvori", Color.FromArgb(60, 60, 60), Color.White)
                .Click += (s, e) => Close();

            // Traka upozorenja
            var warningPanel = new Panel
            {
                Dock = DockStyle.Top, Height = 32,
                BackColor = Color.FromArgb(255, 248, 220)
            };
            warningPanel.Controls.Add(new Label
            {
                Text      = "⚠  Uvijek napravite sigurnosnu kopiju baze prije stvarnog knjiženja!",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 100, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 0, 0)
            });

            // Filter panel
            var pnlF = new Panel
            {
                Dock = DockStyle.Top, Height = 78,
                BackColor = Color.White,
                Padding = new Padding(12, 8, 12, 6)
            };
            // Draws a one-pixel rule along the panel's bottom edge as a separator from the panels
            // below.
            pnlF.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)),
                    0, pnlF.Height - 1, pnlF.Width, pnlF.Height - 1);

            var flow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = true
            };

            flow.Controls.Add(Lbl("Poslovna godina:"));
            // The year can range from 2000 to the current year. The default is the previous year.
            numGodina = new NumericUpDown
            {
                Minimum   = 2000, Maximum = DateTime.Now.Year,
                Width     = 78,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // The value is set before the ValueChanged handler is attached, because the handler
            // writes to txtOpis, which is only created further down. Attaching the handler first
            // would throw a NullReferenceException here.
            numGodina.Value = DateTime.Now.Year - 1;
            // Changing the year rewrites the nalog description and discards any text typed into
            // it.
            numGodina.ValueChanged += (s, e) =>
                txtOpis.Text = $"Zatvaranje poslovne godine {(int)numGodina.Value}";
            flow.Controls.Add(numGodina);
            flow.Controls.Add(Gap(16));

            flow.Controls.Add(Lbl("Konto rezultata (790):"));
            txtKontoRez = new TextBox { Text = _kontoRezultat,
                Width = 58, Font = new Font("Consolas", 9.5f) };
            flow.Controls.Add(txtKontoRez);
            // Each ▼ button opens the account lookup and writes the chosen konto into the text box
            // it was created for.
            flow.Controls.Add(LookupBtn(txtKontoRez));
            flow.Controls.Add(Gap(8));

            flow.Controls.Add(Lbl("Konto dobitka (340):"));
            txtKontoDob = new TextBox { Text = _kontoDobitak,
                Width = 58, Font = new Font("Consolas", 9.5f) };
            flow.Controls.Add(txtKontoDob);
            flow.Controls.Add(LookupBtn(txtKontoDob));
            flow.Controls.Add(Gap(8));

            flow.Controls.Add(Lbl("Konto gubitka (350):"));
            txtKontoGub = new TextBox { Text = _kontoGubitak,
                Width = 58, Font = new Font("Consolas", 9.5f) };
            flow.Controls.Add(txtKontoGub);
            flow.Controls.Add(LookupBtn(txtKontoGub));
            flow.Controls.Add(Gap(16));

            flow.Controls.Add(Lbl("Opis naloga:"));
            txtOpis = new TextBox { Width = 300 };
            // The starting description matches what the ValueChanged handler produces, e.g.
            // "Zatvaranje poslovne godine 2023" for 2023.
            txtOpis.Text = $"Zatvaranje poslovne godine {(int)numGodina.Value}";
            flow.Controls.Add(txtOpis);
            flow.Controls.Add(Gap(16));

            // Checked by default, so the first closing attempt only shows the simulated nalog.
            // Real posting requires clearing this box.
            chkSimulacija = new CheckBox
            {
                Text      = "🔍 Simulacija (bez knjiženja)",
                Checked   = true,
                AutoSize  = true,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 95, 165)
            };
            flow.Controls.Add(chkSimulacija);
            flow.Controls.Add(Gap(8));

            var btnUcitaj = BtnAkcija("⟳  Učitaj pregled",
                                       Color.FromArgb(24, 95, 165));
            btnUcitaj.Click += (s, e) => UcitajPregled();
            flow.Controls.Add(btnUcitaj);

            var btnZatvori = BtnAkcija("✔  Zatvori godinu",
                                        Color.FromArgb(15, 109, 56));
            btnZatvori.Click += (s, e) => IzvrsiZatvaranje();
            flow.Controls.Add(btnZatvori);

            pnlF.Controls.Add(flow);

            // Summary panel
            pnlSummary = new Panel
            {
                Dock = DockStyle.Top, Height = 70,
                BackColor = Color.FromArgb(248, 250, 255)
            };
            // Draws rules along both the top and bottom edges of the summary strip.
            pnlSummary.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)),
                    0, 0, pnlSummary.Width, 0);
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)),
                    0, pnlSummary.Height - 1, pnlSummary.Width, pnlSummary.Height - 1);
            };
            lblRezultat = new Label
            {
                Dock      = DockStyle.Fill,
                Text      = "Učitajte pregled →",
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 95, 165),
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlSummary.Controls.Add(lblRezultat);

            // Status bar
            var statusBar = new Panel
            {
                Dock = DockStyle.Bottom, Height = 26,
                BackColor = Color.FromArgb(24, 95, 165)
            };
            lblStatus = new Label
            {
                Dock      = DockStyle.Fill,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(8, 0, 0, 0),
                Text      = "  Odaberite godinu i kliknite ⟳ Učitaj pregled"
            };
            statusBar.Controls.Add(lblStatus);

            // Grid
            gridPregled = new DataGridView
            {
                Dock                  = DockStyle.Fill,
                ReadOnly              = true,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect           = false,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible     = false,
                BorderStyle           = BorderStyle.None,
                BackgroundColor       = Color.White,
                GridColor             = Color.FromArgb(230, 234, 240),
                ColumnHeadersHeight   = 26,
                RowTemplate           = { Height = 21 },
                Font                  = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
                CellBorderStyle       = DataGridViewCellBorderStyle.SingleHorizontal
            };
            gridPregled.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor          = Color.FromArgb(24, 95, 165),
                ForeColor          = Color.White,
                Font               = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(24, 95, 165)
            };
            gridPregled.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font               = gridPregled.Font,
                BackColor          = Color.White,
                ForeColor          = Color.FromArgb(30, 30, 30),
                SelectionBackColor = Color.FromArgb(214, 229, 248),
                Padding            = new Padding(4, 0, 4, 0)
            };
            gridPregled.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor          = Color.FromArgb(246, 249, 253),
                SelectionBackColor = Color.FromArgb(214, 229, 248)
            };

            // Docked controls are laid out from the last added to the first. The toolbar therefore
            // sits at the very top, followed by the warning strip, filter panel and summary. The
            // status bar takes the bottom, and the grid, added first, fills the remaining space.
            Controls.Add(gridPregled);
            Controls.Add(statusBar);
            Controls.Add(pnlSummary);
            Controls.Add(pnlF);
            Controls.Add(warningPanel);
            Controls.Add(toolStrip);
        }

        // ═════════════ UČITAVANJE PREGLEDA ════════════════════════════
        private void UcitajPregled()
        {
            // The period covers the whole calendar year, from 1 January to 31 December of the
            // chosen year.
            int godina = (int)numGodina.Value;
            DateTime od = new DateTime(godina, 1, 1);
            DateTime doo = new DateTime(godina, 12, 31);

            lblStatus.Text = "Učitavam...";

            try
            {
                // Klasa 5 = rashodi, klasa 6 = prihodi
                // Čitamo direktno iz GlavnaKnjiga (PS + promet za godinu)
                string q = @"
SELECT
    LTRIM(RTRIM(gk.konto))                         AS Konto,
    ISNULL(k.opis,'')                              AS [Naziv konta],
    LEFT(LTRIM(RTRIM(gk.konto)),1)                 AS Klasa,
    CASE WHEN LEFT(LTRIM(RTRIM(gk.konto)),1)='5'   THEN 'RASHOD'
         WHEN LEFT(LTRIM(RTRIM(gk.konto)),1)='6'   THEN 'PRIHOD'
         ELSE 'OSTALO' END                          AS Vrsta,
    CAST(SUM(CASE WHEN gk.brnal=0   THEN gk.duguje   ELSE 0 END) AS decimal(18,2)) AS [PS Dug],
    CAST(SUM(CASE WHEN gk.brnal=0   THEN gk.potrazuje ELSE 0 END) AS decimal(18,2)) AS [PS Pot],
    CAST(SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                  THEN gk.duguje   ELSE 0 END) AS decimal(18,2)) AS [Promet D],
    CAST(SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                  THEN gk.potrazuje ELSE 0 END) AS decimal(18,2)) AS [Promet P],
    -- Ukupni saldo: PS + tekući promet
    CAST(
        SUM(CASE WHEN gk.brnal=0 THEN gk.duguje-gk.potrazuje ELSE 0 END)
      + SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
                 THEN gk.duguje-gk.potrazuje ELSE 0 END)
    AS decimal(18,2))                              AS Saldo
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k ON k.konto = gk.konto
WHERE LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('5','6')
  AND gk.datnal BETWEEN @od AND @do
GROUP BY LTRIM(RTRIM(gk.konto)), k.opis
HAVING ABS(
    SUM(CASE WHEN gk.brnal=0 THEN gk.duguje-gk.potrazuje ELSE 0 END)
  + SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
             THEN gk.duguje-gk.potrazuje ELSE 0 END)) > 0.005
ORDER BY LTRIM(RTRIM(gk.konto))";

                // The query groups GlavnaKnjiga rows by trimmed konto for accounts starting with 5
                // or 6, so Vrsta is always RASHOD or PRIHOD. Rows with brnal 0 count as opening
                // balance and the rest as turnover, and the WHERE clause keeps only rows dated
                // inside the year for both. Saldo is debit minus credit across both parts. HAVING
                // drops accounts whose absolute saldo is not above 0.005.
                _stavke = DatabaseManager.Instance.IzvrsiUpit(q,
                    new SqlParameter("@od", od),
                    new SqlParameter("@do", doo));

                // Clearing DataSource first makes the grid rebuild its columns from the new table
                // instead of keeping the old binding.
                gridPregled.DataSource = null;
                gridPregled.DataSource = _stavke;

                // Prilagodba kolona
                try
                {
                    // Columns are looked up by the query's aliases. If any name is missing, the
                    // empty catch below skips the remaining widths and formats, and the grid keeps
                    // its default layout.
                    gridPregled.Columns["Konto"].Width              = 80;
                    gridPregled.Columns["Naziv konta"].Width        = 240;
                    gridPregled.Columns["Klasa"].Width              = 42;
                    gridPregled.Columns["Vrsta"].Width              = 65;
                    gridPregled.Columns["PS Dug"].Width             = 100;
                    gridPregled.Columns["PS Pot"].Width             = 100;
                    gridPregled.Columns["Promet D"].Width           = 105;
                    gridPregled.Columns["Promet P"].Width           = 105;
                    gridPregled.Columns["Saldo"].Width              = 110;
                    foreach (DataGridViewColumn c in gridPregled.Columns)
                    {
                        if (c.Name == "PS Dug" || c.Name == "PS Pot" ||
                            c.Name == "Promet D" || c.Name == "Promet P" ||
                            c.Name == "Saldo")
                        {
                            // N2 shows two decimals with group separators in the five amount
                            // columns.
                            c.DefaultCellStyle.Format    = "N2";
                            c.DefaultCellStyle.Alignment =
                                DataGridViewContentAlignment.MiddleRight;
                        }
                    }
                }
                catch { }

                // Bojanje
                gridPregled.CellFormatting -= ObojiVrstu;
                // Removing the handler before adding it keeps exactly one ObojiVrstu subscription,
                // however often the preview is reloaded.
                gridPregled.CellFormatting += ObojiVrstu;

                // Summary
                decimal ukPrihodi = 0, ukRashodi = 0;
                // Revenue accounts carry a credit, i.e. negative, saldo, so subtracting it yields
                // a positive total. Expense accounts carry a debit saldo and are added as they
                // are. Example: a revenue saldo of -1000 and an expense saldo of 700 give Prihodi
                // 1000, Rashodi 700 and Rezultat 300, labelled DOBITAK.
                foreach (DataRow r in _stavke.Rows)
                {
                    string vrsta = r["Vrsta"].ToString();
                    decimal saldo = Convert.ToDecimal(r["Saldo"]);
                    if (vrsta == "PRIHOD")
                        ukPrihodi -= saldo;
                    else if (vrsta == "RASHOD")
                        ukRashodi += saldo;
                }
                decimal rezultat = ukPrihodi - ukRashodi;
                // A result of exactly zero is labelled "0" here, while IzvrsiZatvaranje labels it
                // DOBITAK. Zero gets the profit colour.
                string vrstaRez  = rezultat > 0 ? "DOBITAK" :
                                   rezultat < 0 ? "GUBITAK" : "0";
                var bojaRez      = rezultat >= 0
                    ? Color.FromArgb(15, 109, 56)
                    : Color.FromArgb(163, 45, 45);

                // Only the absolute result is shown, with the sign carried by the DOBITAK/GUBITAK
                // label. The suffix reflects the simulation checkbox at load time, not at closing
                // time.
                lblRezultat.Text =
                    $"Prihodi (6): {ukPrihodi:#,##0.00}     " +
                    $"Rashodi (5): {ukRashodi:#,##0.00}     " +
                    $"Rezultat: {Math.Abs(rezultat):#,##0.00}  [{vrstaRez}]" +
                    (chkSimulacija.Checked
                        ? "     🔍 SIMULACIJA"
                        : "     ⚠ STVARNO KNJIŽENJE");
                lblRezultat.ForeColor = bojaRez;

                lblStatus.Text =
                    $"  Konta klase 5/6: {_stavke.Rows.Count}  ·  " +
                    $"Prihodi: {ukPrihodi:#,##0.00}  ·  " +
                    $"Rashodi: {ukRashodi:#,##0.00}  ·  " +
                    $"{vrstaRez}: {Math.Abs(rezultat):#,##0.00}" +
                    (chkSimulacija.Checked ? "  [SIMULACIJA]" : "  [STVARNO]");
                lblStatus.ForeColor = Color.White;
            }
            catch (Exception ex)
            {
                // Any error in the query, binding or summary is reported in the status bar and a
                // message box. The grid and _stavke keep whatever state they had reached.
                lblStatus.Text = "  Greška: " + ex.Message;
                MessageBox.Show("Greška učitavanja:\n" + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ObojiVrstu(object s, DataGridViewCellFormattingEventArgs e)
        {
            // The grid also formats header cells, which have row index -1. This check skips them
            // and any index beyond the table's rows, either of which would fail on _stavke.Rows.
            if (e.RowIndex < 0 || e.RowIndex >= _stavke.Rows.Count) return;
            // The colour comes from the bound table row at the same position: green for revenue
            // accounts, red for expense accounts.
            string vrsta = _stavke.Rows[e.RowIndex]["Vrsta"].ToString();
            if (vrsta == "PRIHOD")
                e.CellStyle.ForeColor = Color.FromArgb(15, 109, 56);
            else if (vrsta == "RASHOD")
                e.CellStyle.ForeColor = Color.FromArgb(163, 45, 45);
        }

        // ═════════════ IZVRŠAVANJE ZATVARANJA ══════════════════════════
        private void IzvrsiZatvaranje()
        {
            // Closing requires the Edit right from UserAccess.Check. Without it, the method
            // returns before doing anything.
            if (!UserAccess.Check("Edit")) return;

            // A preview that was never loaded or came back empty stops the closing, because there
            // would be no lines to post.
            if (_stavke == null || _stavke.Rows.Count == 0)
            {
                MessageBox.Show("Prvo učitajte pregled!",
                    "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool simulacija  = chkSimulacija.Checked;
            // Account numbers are taken from the text boxes at this moment, trimmed, and stored
            // back into the fields. The balances still come from _stavke as last loaded.
            _kontoRezultat   = txtKontoRez.Text.Trim();
            _kontoDobitak    = txtKontoDob.Text.Trim();
            _kontoGubitak    = txtKontoGub.Text.Trim();
            string opis      = txtOpis.Text.Trim();
            int    godina    = (int)numGodina.Value;
            // The closing nalog and all of its lines are dated 31 December of the chosen year.
            DateTime datNal  = new DateTime(godina, 12, 31);

            // ── Građenje naloga zatvaranja ────────────────────────────
            // Rashodi: spis na konto 790
            //   D: 790, P: 5-xx rashodi
            // Prihodi: spis na konto 790
            //   D: 6-xx prihodi, P: 790
            // Prijenos rezultata:
            //   D: 790, P: 340 (dobitak) ili D: 350, P: 790 (gubitak)

            var stavke = new List<(string konto, decimal dug, decimal pot, string opis)>();
            // Despite the debit/credit names, ukDug collects total revenue and ukPot total
            // expenses, both as positive amounts. They feed the result and every message below.
            decimal ukDug = 0, ukPot = 0;

            foreach (DataRow r in _stavke.Rows)
            {
                string vrsta = r["Vrsta"].ToString();
                decimal saldo = Convert.ToDecimal(r["Saldo"]);
                string konto = r["Konto"].ToString().Trim();
                // The sign of saldo decides the side. A credit balance (negative) becomes a debit
                // amount, and a debit balance (positive) becomes a credit amount, so each account
                // is cleared from its opposite side.
                decimal iznos = Math.Abs(saldo);

                // Balances under half a cent are skipped, matching the 0.005 threshold in the
                // preview query.
                if (iznos < 0.005m) continue;

                decimal dIzn = saldo < 0 ? iznos : 0m;
                decimal pIzn = saldo > 0 ? iznos : 0m;

                // Each pair of lines swaps the same two amounts between the account and the result
                // account, so every pair adds an equal sum to debit and credit. Example: a revenue
                // saldo of -1000 gives konto D 1000 and result account P 1000.
                if (vrsta == "PRIHOD")
                {
                    // Spis prihoda: posebna D na konto, P na 790
                    stavke.Add((konto, dIzn, pIzn,
                        $"Zatv.prihoda {konto} / {opis}"));
                    stavke.Add((_kontoRezultat, pIzn, dIzn,
                        $"Zatv.prihoda {konto} / {opis}"));
                    // Subtracting the negative revenue saldo adds a positive amount to the revenue
                    // total, e.g. -1000 adds 1000.
                    ukDug -= saldo;
                }
                else if (vrsta == "RASHOD")
                {
                    // Spis rashoda: D na 790, posebna P na konto
                    stavke.Add((_kontoRezultat, pIzn, dIzn,
                        $"Zatv.rashoda {konto} / {opis}"));
                    stavke.Add((konto, dIzn, pIzn,
                        $"Zatv.rashoda {konto} / {opis}"));
                    // For an expense saldo of 700, the pair above gives result account D 700 and
                    // expense account P 700, and ukPot grows by 700.
                    ukPot += saldo;
                }
            }

            // Rezultat na 340 (dobitak) ili 350 (gubitak)
            decimal rezultat = ukDug - ukPot;   // >0 = dobitak, <0 = gubitak
            // Result lines are added only when the result exceeds half a cent. Continuing the
            // example, revenue 1000 minus expenses 700 gives 300. The result account gets D 300
            // and the profit account P 300, leaving the result account at D 1000 against P 1000,
            // i.e. zero.
            if (Math.Abs(rezultat) > 0.005m)
            {
                if (rezultat > 0)
                {
                    // Dobitak: D 790 / P 340
                    stavke.Add((_kontoRezultat, rezultat, 0,
                        $"Prijenos dobitka / {opis}"));
                    stavke.Add((_kontoDobitak, 0, rezultat,
                        $"Prijenos dobitka / {opis}"));
                }
                else
                {
                    // Gubitak: D 350 / P 790
                    decimal gubitak = Math.Abs(rezultat);
                    // For a loss, revenue 500 and expenses 700 give -200. The loss account gets D
                    // 200 and the result account P 200, which again brings the result account to
                    // zero.
                    stavke.Add((_kontoGubitak, gubitak, 0,
                        $"Prijenos gubitka / {opis}"));
                    stavke.Add((_kontoRezultat, 0, gubitak,
                        $"Prijenos gubitka / {opis}"));
                }
            }

            // A zero result is labelled DOBITAK, and the check below then looks up the profit
            // account rather than the loss account.
            string vrsta_rez = rezultat >= 0 ? "DOBITAK" : "GUBITAK";

            // Provjera postojanja rezultatskih konta
            try
            {
                // These checks run before both simulation and real posting, so a missing account
                // or an existing closing also blocks the simulation.
                using (var cPre = DatabaseManager.Instance.GetConnection())
                {
                    // Only the result account and the account the result will move to are checked.
                    // Both are compared against trimmed konto values in Konta.
                    foreach (string k in new[] {
                        _kontoRezultat,
                        rezultat >= 0 ? _kontoDobitak : _kontoGubitak })
                    {
                        using (var cmdK = new SqlCommand(
                            "SELECT COUNT(*) FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", cPre))
                        {
                            cmdK.Parameters.AddWithValue("@k", k);
                            if (Convert.ToInt32(cmdK.ExecuteScalar()) == 0)
                            {
                                MessageBox.Show(
                                    $"Konto '{k}' ne postoji u kontnom planu.",
                                    "Zatvaranje godine",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                // Returning inside the using blocks disposes the command and the
                                // connection before leaving.
                                return;
                            }
                        }
                    }

                    // COL_LENGTH returns NULL when OpisNaloga has no STORNOVEZA column, so the
                    // storno filter is added only when that column exists.
                    bool stornoVeza = new SqlCommand("SELECT COL_LENGTH('dbo.OpisNaloga','STORNOVEZA')", cPre).ExecuteScalar() != DBNull.Value;
                    // Any ZAK nalog dated in the chosen year counts as an earlier closing. When
                    // the column exists, naloge with a STORNOVEZA value are excluded. The highest
                    // matching BRNAL is the one reported.
                    using (var cmdDup = new SqlCommand(@"SELECT TOP 1 BRNAL FROM dbo.OpisNaloga
WHERE TIPNAL='ZAK' AND YEAR(DATUM)=@g" + (stornoVeza ? " AND STORNOVEZA IS NULL" : "") + " ORDER BY BRNAL DESC", cPre))
                    {
                        cmdDup.Parameters.AddWithValue("@g", godina);
                        object postojeci = cmdDup.ExecuteScalar();
                        if (postojeci != null && postojeci != DBNull.Value)
                        {
                            MessageBox.Show(
                                $"Godina {godina} je već zatvarana nalogom {postojeci}.\n\n" +
                                "Neću kreirati drugi nalog zatvaranja. Ako je prethodni pogrešan, prvo ga stornirajte.",
                                "Zatvaranje već postoji",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                }
            }
            catch (Exception exPre)
            {
                // Any database error during these checks aborts the closing before anything is
                // shown or written.
                MessageBox.Show("Kontrola prije zatvaranja nije uspjela:\n" + exPre.Message,
                    "Zatvaranje godine", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ── Simulacija ────────────────────────────────────────────
            if (simulacija)
            {
                // The simulation lists exactly the lines that would be posted, together with the
                // totals, and writes nothing to the database.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"=== SIMULACIJA — {godina} ===\n");
                sb.AppendLine($"Datum: {datNal:dd.MM.yyyy}");
                sb.AppendLine($"Prihodi (klasa 6):  {ukDug:#,##0.00}");
                sb.AppendLine($"Rashodi (klasa 5):  {ukPot:#,##0.00}");
                sb.AppendLine($"Neto rezultat:      {Math.Abs(rezultat):#,##0.00}  [{vrsta_rez}]");
                sb.AppendLine($"Stavki naloga:      {stavke.Count}\n");
                sb.AppendLine("  Konto         Duguje          Potražuje       Opis");
                sb.AppendLine(new string('-', 80));
                // Konto is left-aligned in 12 characters and amounts are right-aligned in 14, so
                // columns line up in the dialog's fixed-width Consolas font.
                foreach (var (konto, dug, pot, opis2) in stavke)
                    sb.AppendLine($"  {konto,-12}  {dug,14:#,##0.00}  {pot,14:#,##0.00}  {opis2}");

                var dlg = new Form
                {
                    Text = "Simulacija — Nalog zatvaranja " + godina,
                    Size = new Size(940, 560),
                    StartPosition = FormStartPosition.CenterParent,
                    Font = new Font("Consolas", 9f)
                };
                var rtb = new RichTextBox
                {
                    Dock = DockStyle.Fill, ReadOnly = true,
                    BackColor = Color.FromArgb(248, 252, 255),
                    Text = sb.ToString()
                };
                dlg.Controls.Add(rtb);
                dlg.ShowDialog(this);
                // The status text is set only after the modal dialog closes.
                lblStatus.Text = "  Simulacija završena — nalozi NISU knjiženi.";
                return;
            }

            // ── Stvarno knjiženje ─────────────────────────────────────
            string poruka = $"STVARNO KNJIŽENJE — godina {godina}\n\n" +
                            $"Prihodi: {ukDug:#,##0.00}\n" +
                            $"Rashodi: {ukPot:#,##0.00}\n" +
                            $"Rezultat: {Math.Abs(rezultat):#,##0.00} [{vrsta_rez}]\n\n" +
                            $"Broj stavki: {stavke.Count}\n\n" +
                            "Nastaviti?";

            // Posting continues only on an explicit Yes.
            if (MessageBox.Show(poruka, "Potvrda zatvaranja",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                != DialogResult.Yes) return;

            try
            {
                // ── Jedna DB transakcija ──
                // Isti ciklus se koristi za knjigu naloga i glavnu knjigu:
                // ako bilo koja SQL komanda padne, ništa se ne zadržava.
                using (var conn = DatabaseManager.Instance.GetConnection())
                using (var tx   = conn.BeginTransaction(IsolationLevel.Serializable))
                {
                    // Any exception below rolls the transaction back and is rethrown to the outer
                    // catch, which tells the user nothing was written.
                    try
                    {
                        // Atomarni MAX+1 za BRNAL
                        int brNal;
                        // TABLOCKX with HOLDLOCK takes an exclusive lock on OpisNaloga that lasts
                        // until commit or rollback, so another session cannot read the same MAX
                        // and reuse the number. An empty table yields nalog 1.
                        using (var cmdBr = new SqlCommand(
                            "SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX,HOLDLOCK)",
                            conn, tx))
                            brNal = Convert.ToInt32(cmdBr.ExecuteScalar());

                        // OpisNaloga — ispravan format: TIPNAL='ZAK', SYNC=0
                        using (var cmdNal = new SqlCommand(
                            "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC) VALUES(@b,@d,@o,'ZAK',0)",
                            conn, tx))
                        {
                            // The header is written with TIPNAL 'ZAK', which is exactly what the
                            // earlier duplicate check searches for. Once committed, it blocks
                            // another closing of the same year.
                            cmdNal.Parameters.AddWithValue("@b", brNal);
                            cmdNal.Parameters.AddWithValue("@d", datNal);
                            // The description is cut to its first 40 characters before insertion.
                            cmdNal.Parameters.AddWithValue("@o",
                                opis.Length > 40 ? opis.Substring(0, 40) : opis);
                            cmdNal.ExecuteNonQuery();
                        }

                        // Stavke GlavnaKnjiga
                        int rbr = 0;
                        decimal ukD = 0, ukP = 0;
                        foreach (var (konto, dug, pot, opis2) in stavke)
                        {
                            rbr++;
                            string opisSkr = opis2 ?? "";
                            if (opisSkr.Length > 40) opisSkr = opisSkr.Substring(0, 40);
                            // Every line of the nalog carries the same document number: "ZAK"
                            // followed by the year, e.g. "ZAK2023".
                            string brojdok = $"ZAK{godina}";
                            if (brojdok.Length > 30) brojdok = brojdok.Substring(0, 30);

                            using (var cmdSt = new SqlCommand(@"INSERT INTO dbo.GlavnaKnjiga
(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)
VALUES(@b,@r,@d,@k,' ',0,@du,@p,@bd,@o)", conn, tx))
                            {
                                cmdSt.Parameters.AddWithValue("@b",  brNal);
                                cmdSt.Parameters.AddWithValue("@r",  rbr);
                                cmdSt.Parameters.AddWithValue("@d",  datNal);
                                // Konto is padded with spaces to 9 characters. The preview query
                                // groups and filters on the trimmed konto, so the padding does not
                                // split accounts there.
                                cmdSt.Parameters.AddWithValue("@k",  konto.PadRight(9));
                                cmdSt.Parameters.AddWithValue("@du", dug);
                                cmdSt.Parameters.AddWithValue("@p",  pot);
                                cmdSt.Parameters.AddWithValue("@bd", brojdok);
                                cmdSt.Parameters.AddWithValue("@o",  opisSkr);
                                cmdSt.ExecuteNonQuery();
                            }
                            // ukD and ukP total the written lines separately from ukDug and ukPot,
                            // and the balance check below uses them.
                            ukD += dug; ukP += pot;
                        }

                        // Sanity uvjet: ovo ne bi trebalo nikad biti true,
                        // ali eksplicitno sprječava nbalansiran nalog.
                        if (Math.Abs(ukD - ukP) > 0.005m)
                            throw new Exception($"Nalog zatvaranja nije uravnotežen. D={ukD:#,##0.00}, P={ukP:#,##0.00}");

                        // The commit makes the header and all lines visible together. The log
                        // entry and messages follow only after it succeeds.
                        tx.Commit();
                        // The log entry records the year, nalog number, line count and the result
                        // with its label.
                        NorneRia.Helpers.AppHelper.UpisRegLog(
                            $"Zatvaranje PG {godina}: nalog {brNal}, {rbr} stavki, {vrsta_rez}: {Math.Abs(rezultat):#,##0.00}");

                        MessageBox.Show(
                            $"Zatvaranje godine {godina} uspješno!\n\n" +
                            $"Nalog br.: {brNal}  ·  Stavki: {rbr}\n" +
                            $"Prihodi: {ukDug:#,##0.00}\n" +
                            $"Rashodi: {ukPot:#,##0.00}\n" +
                            $"{vrsta_rez}: {Math.Abs(rezultat):#,##0.00}",
                            "Zatvaranje završeno", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        lblStatus.Text = $"  Zatvaranje {godina} knjiženo — nalog {brNal} — {vrsta_rez}: {Math.Abs(rezultat):#,##0.00}";
                        // Reloading picks up the closing lines, which are dated inside the year
                        // with a non-zero brnal. Each account closed here then has a saldo of
                        // zero, and the HAVING clause removes it from the grid.
                        UcitajPregled();
                    }
                    catch { try { tx.Rollback(); } catch { } throw; }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška knjiženja — ništa nije upisano:\n" + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ═════════════ HELPERI ════════════════════════════════════════
        private Button LookupBtn(TextBox target)
        {
            var btn = new Button
            {
                Text      = "▼",
                Width     = 26, Height = 22,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 238, 250),
                Font      = new Font("Segoe UI", 7.5f),
                Margin    = new Padding(0, 4, 4, 0)
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 230);
            btn.FlatAppearance.BorderSize  = 1;
            btn.Click += (s, e) =>
            {
                // The lookup opens with an empty filter. The text box changes only when the dialog
                // returns OK with a selected row, whose Konto value is trimmed.
                var dlg = FrmLookup.ZaKonto("");
                if (dlg.ShowDialog() == DialogResult.OK && dlg.OdabraniRed != null)
                    target.Text = dlg.OdabraniRed["Konto"].ToString().Trim();
            };
            return btn;
        }

        /// <summary>
        /// Adds the button to the strip and returns it so the caller can attach its Click handler.
        /// </summary>
        private ToolStripButton TsBtn(ToolStrip ts, string t, Color bg, Color fg)
        {
            var b = new ToolStripButton(t)
            {
                BackColor    = bg,
                ForeColor    = fg,
                Padding      = new Padding(8, 2, 8, 2),
                Margin       = new Padding(2),
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font         = new Font("Segoe UI", 9f)
            };
            ts.Items.Add(b);
            return b;
        }

        /// <summary>
        /// Flat, borderless action buttons that size themselves to their text.
        /// </summary>
        private Button BtnAkcija(string t, Color bg) => new Button
        {
            Text      = t,
            AutoSize  = true,
            Height    = 26,
            BackColor = bg,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Segoe UI", 8.5f),
            Margin    = new Padding(0, 4, 4, 0),
            FlatAppearance = { BorderSize = 0 }
        };

        /// <summary>
        /// The top margin of 7 lowers each label to sit in line with the neighbouring text boxes in
        /// the flow row.
        /// </summary>
        private Label Lbl(string t) => new Label
        {
            Text      = t,
            AutoSize  = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin    = new Padding(0, 7, 2, 0)
        };

        /// <summary>
        /// An empty panel one pixel high, used only as horizontal spacing between groups in the
        /// flow layout.
        /// </summary>
        private Panel Gap(int w) => new Panel { Width = w, Height = 1 };

        /// <summary>
        /// A null value becomes DBNull.Value, so the parameter is sent as SQL NULL.
        /// </summary>
        private static SqlParameter P(string n, object v) =>
            new SqlParameter(n, v ?? DBNull.Value);
    }
}
