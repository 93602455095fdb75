/*
 * Checks whether the fixed-asset data for a chosen closing year is ready to carry into the next
 * business year, shows a year-end balance grid for that year and exports the grid to CSV. The
 * check handler runs two SQL checks on depreciation items and reads a summary from the data-access
 * layer. It writes colour-coded lines into a read-only log, turns the status strip green or
 * orange, and then reloads the balance grid. The balance loader binds one query result to the grid
 * and totals its money columns into the summary label, and export writes whatever table is
 * currently bound. Every handler reads the year from the numeric box at call time, so export names
 * the file after the box's current value, not the year the grid was loaded for.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.IO;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
namespace OsnovnaSredstva.Forms
{
    public class PrijenosGodineForm : Form
    {
        /// <summary>
        /// Shared singleton used for the raw SQL queries and for reading the stored working year;
        /// the data-access object below is created per form and supplies only the summary totals.
        /// </summary>
        private readonly DatabaseManager _db = DatabaseManager.Instance;
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();

        /// <summary>
        /// Year being closed; the next year is always derived as this value plus one and is never
        /// stored.
        /// </summary>
        private NumericUpDown   numStaraGodina = null!;
        private Label           lblStatus      = null!;
          /// <summary>
          /// Filled only by UcitajBilans; export reads its DataSource back as a DataTable, so
          /// export has nothing to write until a load has succeeded.
          /// </summary>
          private DataGridView    _grid          = null!;
        private Button          btnProvjeri    = null!;
        
        private Button          btnIzvjestaj   = null!;
        private Button          btnExport      = null!;
        /// <summary>
        /// Its background is recoloured by the check result, together with the status label inside
        /// it.
        /// </summary>
        private Panel           pnlStatus      = null!;
        /// <summary>
        /// Written only through Log, which picks the colour of each appended line.
        /// </summary>
        private RichTextBox     rtbLog         = null!;
        /// <summary>
        /// Receives the totals text computed by UcitajBilans.
        /// </summary>
        private Label           lblSuma        = null!;

        public PrijenosGodineForm()
        {
            // Controls must exist before the help service is attached to the form.
            InicijalizirajFormu();
            OsnovnaSredstva.Helpers.HelpService.Attach(this, "import-prenos.html");
        }

        /// <summary>
        /// Builds the whole layout in code; the order of the Controls.Add calls at the end decides
        /// how the docked panels stack.
        /// </summary>
        private void InicijalizirajFormu()
        {
            Text          = "📅  Priprema za novu poslovnu godinu";
            Size          = new Size(1120, 730);
            StartPosition = FormStartPosition.CenterParent;
            Font          = new Font("Segoe UI", 9F);
            MinimumSize   = new Size(900, 600);

            // Header
            var pnlHeader = new Panel {
                Dock = DockStyle.Top, Height = 50,
                BackColor = Color.FromArgb(30, 64, 115)
            };
            new Label {
                Text = "  📅  Priprema za novu poslovnu godinu",
                ForeColor = Color.White, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }.Also(l => pnlHeader.Controls.Add(l));

            // Kontroli
            var pnlControl = new Panel {
                Dock = DockStyle.Top, Height = 58,
                BackColor = Color.FromArgb(245,247,250), Padding = new Padding(10)
            };
            pnlControl.Controls.Add(new Label {
                Text = "Godina koja se zaključuje:", Location = new Point(10,18), AutoSize = true
            });
            // DobaviStaruGodinu runs three times while this panel is built, each a database call.
            // Minimum is lowered to that year when it is below 2020, so assigning Value does not
            // fall outside the range; for example, a stored year of 2018 gives Minimum 2018 and
            // Value 2018.
            numStaraGodina = new NumericUpDown {
                Location = new Point(195,14), Width = 85,
                Minimum = Math.Min(2020, DobaviStaruGodinu()), Maximum = 2100, Value = DobaviStaruGodinu(),
                Font = new Font("Segoe UI",10F,FontStyle.Bold)
            };
            pnlControl.Controls.Add(numStaraGodina);
            pnlControl.Controls.Add(new Label {
                Text = "→  Nova godina:", Location = new Point(295,18),
                AutoSize = true, Font = new Font("Segoe UI",9F,FontStyle.Bold),
                ForeColor = Color.FromArgb(39,130,70)
            });
            var lblNovaGod = new Label {
                Location = new Point(400,16), AutoSize = true,
                Font = new Font("Segoe UI",12F,FontStyle.Bold),
                ForeColor = Color.FromArgb(39,130,70),
                Text = (DobaviStaruGodinu()+1).ToString()
            };
            // Keeps the next-year label one ahead of the box, e.g. 2024 shows 2025; nothing is
            // reloaded when the value changes.
            numStaraGodina.ValueChanged += (s,e) =>
                lblNovaGod.Text = ((int)numStaraGodina.Value + 1).ToString();
            pnlControl.Controls.Add(lblNovaGod);

            // Buttons share y = 14 and are placed at fixed x offsets to sit to the right of the
            // year controls.
            btnProvjeri = Btn("🔍  Provjeri stanje", Color.FromArgb(52,152,219),  475, 14, 155);
            btnIzvjestaj = Btn("📊  Zaključni bilans", Color.FromArgb(30,64,115),  640, 14, 145);
            btnExport    = Btn("💾  Izvoz CSV",        Color.FromArgb(243,156,18),795, 14, 110);
            btnProvjeri.Click  += BtnProvjeri_Click;
            // Reloads the grid alone, without running the readiness checks.
            btnIzvjestaj.Click += (s,e) => UcitajBilans();
            btnExport.Click    += BtnExport_Click;
            pnlControl.Controls.AddRange(new Control[] { btnProvjeri, btnIzvjestaj, btnExport });

            // Status trake
            pnlStatus = new Panel {
                Dock = DockStyle.Top, Height = 36,
                BackColor = Color.FromArgb(240,243,248), Padding = new Padding(10,7,0,0)
            };
            lblStatus = new Label {
                Dock = DockStyle.Fill, AutoSize = false,
                Font = new Font("Segoe UI",9F,FontStyle.Bold),
                ForeColor = Color.Gray,
                Text = "Odaberite godinu i kliknite 🔍 Provjeri stanje."
            };
            pnlStatus.Controls.Add(lblStatus);

            // Log panel
            var pnlLog = new Panel { Dock = DockStyle.Bottom, Height = 185 };

            rtbLog = new RichTextBox {
                Dock = DockStyle.Fill, ReadOnly = true,
                BackColor = Color.FromArgb(22,28,40),
                ForeColor = Color.FromArgb(100,220,100),
                Font = new Font("Courier New",8.5F),
                BorderStyle = BorderStyle.None
            };
            lblSuma = new Label {
                Dock = DockStyle.Top, Height = 32,
                BackColor = Color.FromArgb(30,64,115), ForeColor = Color.White,
                Font = new Font("Segoe UI",9F,FontStyle.Bold),
                Padding = new Padding(10,8,0,0)
            };
            pnlLog.Controls.Add(rtbLog);
            // Within the log panel the label is added after the text box, so it docks to the top
            // first and the text box fills the remaining space.
            pnlLog.Controls.Add(lblSuma);

            // Grid
            _grid = new DataGridView {
                Dock = DockStyle.Fill, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, ColumnHeadersHeight = 33,
                RowTemplate = { Height = 25 },
                GridColor = Color.FromArgb(220,225,240),
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
                    BackColor = Color.FromArgb(30,64,115), ForeColor = Color.White,
                    Font = new Font("Segoe UI",9F,FontStyle.Bold)
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle {
                    BackColor = Color.FromArgb(248,250,255)
                }
            };
            _grid.CellFormatting += Grid_CellFormatting;
            // Handling DataError at all suppresses the grid's default error dialog when a cell
            // value cannot be converted.
            _grid.DataError += (s,e) => e.Cancel = true;

            // Docking is resolved from the last-added control backwards: the header docks topmost,
            // then the control bar, then the status strip, and the log panel takes the bottom. The
            // grid, added first, fills what remains.
            Controls.Add(_grid);
            Controls.Add(pnlLog);
            Controls.Add(pnlStatus);
            Controls.Add(pnlControl);
            Controls.Add(pnlHeader);
        }

        // ── Provjeri stanje ───────────────────────────────────────────────
        private void BtnProvjeri_Click(object? sender, EventArgs e)
        {
            // Both years are taken from the box once, so the whole check and the reload at the end
            // refer to the same year.
            int staraG = (int)numStaraGodina.Value;
            int novaG  = staraG + 1;

            rtbLog.Clear();
            Log($"══ PROVJERA STANJA — ZAKLJUČENJE {staraG}. GODINE ══", Color.Yellow);
            Log("", null);

            // Only checks 1 and 2 can clear this flag; the totals in step 3 and the note in step 4
            // are informational.
            bool sve_ok = true;

            // 1. Provjeri da li je amortizacija za 12 mjesec proknjižena
            Log($"[1] Provjera amortizacije za 12/{staraG}...", Color.Cyan);
            // Lists active assets (Status 1) with a positive depreciation rate and flags each 1 if
            // a posted December item exists for the year, else 0.
            var dt1 = _db.IzvrsiUpit(@"
                SELECT
                    os.InvBroj, os.Naziv,
                    CASE WHEN EXISTS (
                        SELECT 1 FROM StavkeAmortizacije sa
                        WHERE sa.OsnovnoSredstvoID = os.ID
                          AND sa.Godina  = @g
                          AND sa.Mjesec  = 12
                          AND sa.Proknjizeno = 1
                    ) THEN 1 ELSE 0 END AS Proknjizeno
                FROM OsnovnaSredstva os
                WHERE os.Status = 1
                  AND os.StopaAmortizacije > 0
                ORDER BY os.InvBroj",
                new SqlParameter("@g", staraG));

            // The CASE column holds an integer, so the string comparison with "0" picks out the
            // unposted assets.
            var neProknjizeni = new List<string>();
            foreach (DataRow dr in dt1.Rows)
                if (dr["Proknjizeno"].ToString() == "0")
                    neProknjizeni.Add($"{dr["InvBroj"]} — {dr["Naziv"]}");

            // With no qualifying assets at all this branch still reports success, with a count of
            // 0.
            if (neProknjizeni.Count == 0)
                Log($"    ✅ Sva aktivna sredstva ({dt1.Rows.Count} kom) imaju proknjiženu amo. za 12/{staraG}", Color.LightGreen);
            else
            {
                Log($"    ⚠️  {neProknjizeni.Count} sredstava NEMA proknjiženu amo. za 12/{staraG}:", Color.Orange);
                foreach (var ne in neProknjizeni)
                    Log($"       • {ne}", Color.Orange);
                Log($"    → Idite na Amortizacija → Obračun i proknjižite za 12/{staraG}!", Color.Red);
                sve_ok = false;
            }

            Log("", null);

            // 2. Provjeri da li su sve stavke prenesene u GK
            Log($"[2] Provjera prenosa u Glavnu Knjigu za {staraG}...", Color.Cyan);
            // Counts items of the whole year, not only December, that are posted but not yet
            // transferred to the general ledger. COUNT always returns one row, so Rows[0] exists.
            var dt2 = _db.IzvrsiUpit(@"
                SELECT COUNT(*) AS NijePrenGK
                FROM StavkeAmortizacije
                WHERE Godina = @g
                  AND Proknjizeno = 1
                  AND KnjizenoUGK = 0",
                new SqlParameter("@g", staraG));

            int nePrenGK = Convert.ToInt32(dt2.Rows[0]["NijePrenGK"]);
            if (nePrenGK == 0)
                Log("    ✅ Sve proknjižene stavke su prenesene u GK", Color.LightGreen);
            else
            {
                Log($"    ⚠️  {nePrenGK} stavaka je proknjiženo ali NIJE preneseno u GK!", Color.Orange);
                Log("    → Idite na Knjiženje u GK i prenesite sve stavke!", Color.Red);
                sve_ok = false;
            }

            Log("", null);

            // 3. Stanje OS prije prenosa
            Log($"[3] Stanje OS na 31.12.{staraG}:", Color.Cyan);
            // Called without the year, so these figures come from whatever the summary method
            // returns, not from a year-specific query here; the block is skipped when it returns
            // no row.
            var bilans = _dal.SumarniBilansOS();
            if (bilans.Rows.Count > 0)
            {
                var r = bilans.Rows[0];
                Log($"    Aktivnih sredstava:  {r["AktivnaSredstva"]} kom", Color.White);
                Log($"    Nabavna vrijednost:  {Convert.ToDecimal(r["UkupnoNabavna"]):N2} KM", Color.White);
                Log($"    Ispravka vrij.:      {Convert.ToDecimal(r["UkupnoIspravka"]):N2} KM", Color.White);
                Log($"    Sadašnja vrij.:      {Convert.ToDecimal(r["UkupnoSadašnja"]):N2} KM", Color.LightGreen);
            }

            Log("", null);
            // Fixed guidance text; it shows the opening date built from the next year and does not
            // affect the result.
            Log($"[4] Napomena:", Color.Cyan);
            Log($"    Elsoftdoo Finans SAM kreira nalog otvaranja (01.01.{novaG})", Color.LightYellow);
            Log($"    kada pokrenete prenos nove poslovne godine u Elsoftdoo.", Color.LightYellow);
            Log($"    Vaš zadatak je osigurati da su svi podaci OS ispravni", Color.LightYellow);
            Log($"    i proknjiženi prije nego pokrenete prenos u Elsoftdoo.", Color.LightYellow);
            Log("", null);

            // The status strip and the final log line reflect only the flag set by checks 1 and 2.
            if (sve_ok)
            {
                lblStatus.Text      = $"✅ Sve OK — OS podaci su spremni za prenos u {novaG}. godinu u Elsoftdoo Finans";
                lblStatus.ForeColor = Color.FromArgb(39, 130, 70);
                pnlStatus.BackColor = Color.FromArgb(215, 255, 215);
                Log($"══ REZULTAT: SPREMI za prenos u {novaG}. godinu ✅ ══", Color.LightGreen);
            }
            else
            {
                lblStatus.Text      = $"⚠️  Ima neproknjiženih stavaka — riješite upozorenja prije prenosa";
                lblStatus.ForeColor = Color.FromArgb(160, 70, 0);
                pnlStatus.BackColor = Color.FromArgb(255, 240, 210);
                Log($"══ REZULTAT: NIJE spreman — riješite ⚠️ upozorenja! ══", Color.Orange);
            }
            
            
            // Reloads the grid so it shows the balance for the year just checked.
            UcitajBilans();
        }

        // ── Zaključni bilans OS ───────────────────────────────────────────
        private void UcitajBilans()
        {
            // Loads assets with status 1, 2 or 3. Present value is computed as purchase value
            // minus value adjustment, and the yearly depreciation sums posted items for the chosen
            // year, defaulting to 0 when there are none.
            int staraG = (int)numStaraGodina.Value;
            try
            {
                var dt = _db.IzvrsiUpit(@"
                    SELECT
                        os.InvBroj                                           AS [Inv. broj],
                        os.Naziv                                             AS [Naziv],
                        ISNULL(g.Sifra,'?')                                  AS [Gr.],
                        ISNULL(g.Naziv,'')                                   AS [Grupa],
                        os.NabavnaVrijednost                                  AS [Nabavna KM],
                        os.IspravkaVrijednosti                                AS [Ispravka KM],
                        os.NabavnaVrijednost - os.IspravkaVrijednosti         AS [Sadašnja KM],
                        ISNULL((
                            SELECT SUM(sa.IznosAmortizacije)
                            FROM StavkeAmortizacije sa
                            WHERE sa.OsnovnoSredstvoID = os.ID
                              AND sa.Godina = @g
                              AND sa.Proknjizeno = 1
                        ), 0)                                                 AS [Amo u god. KM],
                        os.StopaAmortizacije                                  AS [Stopa %],
                        CASE os.Status
                            WHEN 1 THEN 'Aktivno'
                            WHEN 2 THEN 'Prodano'
                            WHEN 3 THEN 'Rashodovano'
                            WHEN 4 THEN 'Otpisano'
                            ELSE '?'
                        END                                                   AS [Status],
                        ISNULL(os.Lokacija,'')                                AS [Lokacija],
                        ISNULL(os.OdgovornoLice,'')                           AS [Odg. lice],
                        os.KontoNabavke                                       AS [K-Nabavke],
                        os.KontoIspravke                                      AS [K-Ispravke]
                    FROM OsnovnaSredstva os
                    LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                    WHERE os.Status IN (1, 2, 3)
                    ORDER BY g.Sifra, os.InvBroj",
                    new System.Data.SqlClient.SqlParameter("@g", staraG));

                // Unbinding and clearing before rebinding makes the grid regenerate its columns
                // from the new table, so the widths and alignments below are applied to fresh
                // columns.
                _grid.DataSource = null;
                _grid.Columns.Clear();
                _grid.DataSource = dt;

                // Widths follow the SELECT's column order, 14 values for its 14 aliases; the loop
                // stops at whichever count is smaller.
                int[] sir = { 85,200,38,130,110,110,110,105,60,80,100,110,70,70 };
                for (int i = 0; i < _grid.Columns.Count && i < sir.Length; i++)
                    _grid.Columns[i].Width = sir[i];
                foreach (DataGridViewColumn col in _grid.Columns)
                {
                    var h = col.HeaderText;
                    // Headers come from the SQL aliases, so any column whose alias contains "KM"
                    // or "%" is right-aligned, matching the formatting rules in
                    // Grid_CellFormatting.
                    if (h.Contains("KM") || h.Contains("%"))
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }

                // Totals are taken from the raw table values by parsing their strings in the
                // current culture. A DBNull becomes an empty string, which fails to parse and is
                // skipped. Example: purchase 1000 and adjustment 250 add 1000, 250 and 750 to the
                // first three sums.
                decimal sumN = 0, sumI = 0, sumS = 0, sumAmo = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    if (decimal.TryParse(dr["Nabavna KM"]?.ToString(),   out decimal n)) sumN   += n;
                    if (decimal.TryParse(dr["Ispravka KM"]?.ToString(),  out decimal i)) sumI   += i;
                    if (decimal.TryParse(dr["Sadašnja KM"]?.ToString(),  out decimal s)) sumS   += s;
                    if (decimal.TryParse(dr["Amo u god. KM"]?.ToString(),out decimal a)) sumAmo += a;
                }

                // Counts the raw "Aktivno" values in the table; the emoji added during cell
                // formatting changes only what is displayed, not the table.
                int aktivni = 0;
                foreach (DataRow dr in dt.Rows)
                    if (dr["Status"].ToString() == "Aktivno") aktivni++;

                lblSuma.Text = $"  Zaključni bilans na 31.12.{staraG}  |  " +
                               $"Aktivnih: {aktivni} kom  |  " +
                               $"Nabavna: {sumN:N2} KM  |  " +
                               $"Ispravka: {sumI:N2} KM  |  " +
                               $"Sadašnja: {sumS:N2} KM  |  " +
                               $"Amo za {staraG}: {sumAmo:N2} KM";
            }
            catch (Exception ex)
            {
                // On failure the grid and summary label keep whatever they showed before.
                MessageBox.Show("Greška: " + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Export ────────────────────────────────────────────────────────
        private void BtnExport_Click(object? sender, EventArgs e)
        {
            // The export takes its data from the table bound to the grid, so it writes the rows of
            // the last successful load.
            var dt = _grid.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("Učitajte bilans pa izvezite.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int staraG = (int)numStaraGodina.Value;
            using var dlg = new SaveFileDialog {
                Filter   = "CSV fajl|*.csv",
                FileName = $"Zakljucni_bilans_OS_{staraG}.csv",
                Title    = "Izvoz zaključnog bilansa OS"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                var sb = new StringBuilder();
                var h2 = new List<string>();
                // Header row: quoted column names separated by semicolons.
                foreach (DataColumn c in dt.Columns) h2.Add("\"" + c.ColumnName + "\"");
                sb.AppendLine(string.Join(";", h2));
                foreach (DataRow row in dt.Rows)
                {
                    var vals = new List<string>();
                    foreach (var v in row.ItemArray)
                        vals.Add("\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"");
                    sb.AppendLine(string.Join(";", vals));
                }
                // Encoding.UTF8 writes a byte-order mark at the start of the file; the file is
                // overwritten if it exists.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("✅ Zaključni bilans izveden!\n" + dlg.FileName, "Uspjeh", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška: " + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Changes only the displayed text; the bound DataTable keeps its raw values, which the
        /// totals and export rely on.
        /// </summary>
        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (row index -1) and null values are left as they are. A DBNull turns
            // into an empty string and fails both parses below.
            if (e.RowIndex < 0 || e.Value == null) return;
            var h = _grid.Columns[e.ColumnIndex].HeaderText;
            // Money columns are shown in N2 format in the current culture, e.g. 1234.5 becomes
            // 1,234.50 under a culture that uses a comma for thousands and a point for decimals.
            if (h.Contains("KM") && decimal.TryParse(e.Value.ToString(), out decimal km))
                { e.Value = km.ToString("N2"); e.FormattingApplied = true; return; }
            // The rate column gets two decimals plus a percent sign, e.g. 20 becomes "20.00 %".
            if (h.Contains("%") && decimal.TryParse(e.Value.ToString(), out decimal pct))
                { e.Value = pct.ToString("N2") + " %"; e.FormattingApplied = true; return; }
            // Status gets an icon prefix. "Rashodovano" matches through Contains and is shortened;
            // any other value, such as "?", is shown unchanged.
            if (h == "Status")
            {
                var v = e.Value.ToString();
                if (v == "Aktivno")    { e.Value = "✅ Aktivno";  e.FormattingApplied = true; }
                else if (v == "Prodano")      { e.Value = "💰 Prodano";  e.FormattingApplied = true; }
                else if (v.Contains("Rashod")){ e.Value = "🗑️ Rashod"; e.FormattingApplied = true; }
                // Colours the whole row of an active asset while its Status cell is being
                // formatted.
                if (v == "Aktivno") _grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(245,255,245);
            }
        }

        /// <summary>
        /// Returns the year from the stored working data when it reports itself loaded; otherwise,
        /// or on any exception, it returns the previous calendar year.
        /// </summary>
        private int DobaviStaruGodinu()
        {
            try
            {
                var e = _db.DobaviObrotiaPodatke();
                return e.Ucitano ? e.Godina : DateTime.Now.Year - 1;
            }
            catch { return DateTime.Now.Year - 1; }
        }

        /// <summary>
        /// Setting the colour at the insertion point before appending gives each line its own
        /// colour, and null means white. Scrolling to the caret keeps the newest line in view.
        /// </summary>
        private void Log(string text, Color? boja = null)
        {
            rtbLog.SelectionColor = boja ?? Color.White;
            rtbLog.AppendText(text + "\n");
            rtbLog.ScrollToCaret();
        }

        /// <summary>
        /// Builds a flat, borderless 30-pixel-high button at the given position and width; the
        /// caller attaches its Click handler.
        /// </summary>
        private Button Btn(string t, Color bg, int x, int y, int w) => new Button {
            Text = t, Location = new Point(x,y), Size = new Size(w,30),
            BackColor = bg, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI",9F,FontStyle.Bold),
            FlatAppearance = { BorderSize = 0 }
        };
    }
}
