/*
 * Builds a four-tab window for posting fixed-asset depreciation and revaluation into the general
 * ledger, and for reviewing, reversing and inspecting ledger orders. Each tab-building method
 * creates its own controls and wires them together with lambdas over local variables, so per-tab
 * state lives in those closures rather than in fields. The depreciation tab loads items month by
 * month through _dal, lets two account columns be edited, and hands the chosen rows to
 * KnjiziStavkeUGK, which groups them by year and month and calls _gk once per group or once for
 * all. The revaluation tab queries the database directly and posts one selected row at a time. The
 * review and detail tabs only read orders through _gk, apart from the reversal button.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;

namespace OsnovnaSredstva.Forms
{
    public class KnjizenjUGKForm : Form
    {
        /// <summary>
        /// Tab container that InicijalizirajFormu fills with the four pages in a fixed order.
        /// </summary>
        private TabControl _tab;
        /// <summary>
        /// Ledger access shared by all tabs: posting depreciation and revaluation, listing orders,
        /// reversal, order lines and the balance check.
        /// </summary>
        private readonly GlavnaKnjigaDAL _gk = new GlavnaKnjigaDAL();
        /// <summary>
        /// Asset access used to read depreciation items per month; the delete path and the
        /// revaluation tab create their own OsnovnaSredstvaDAL instances instead of using this one.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();

        public KnjizenjUGKForm()
        {
            // Layout is built before the help hookup, so HelpService.Attach receives a form whose
            // controls already exist.
            InicijalizirajFormu();
            Helpers.HelpService.Attach(this, "knjizenje.html");
        }

        private void InicijalizirajFormu()
        {
            Text = "📒  Knjiženje u Glavnu Knjigu — Elsoftdoo Finans";
            Size = new Size(1180, 720);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            MinimumSize = new Size(1000, 600);
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(30, 64, 115) };
            pnlHeader.Controls.Add(new Label { Text = "  📒  Knjiženje osnovnih sredstava u Glavnu Knjigu",
                ForeColor = Color.White, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });

            _tab = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f) };
            var tAmo  = new TabPage("📊  Amortizacija → GK");
            var tRev  = new TabPage("🔄  Revalorizacija → GK");
            var tPreg = new TabPage("📋  Pregled GK naloga");
            var tDet  = new TabPage("🔍  Detalji naloga");

            // Each builder adds its content to the page it receives; the depreciation and
            // revaluation builders also query the database right away, so constructing the form
            // already runs those queries.
            KreirajTabAmo(tAmo);
            KreirajTabRev(tRev);
            KreirajTabPregled(tPreg);
            KreirajTabDetalji(tDet);
            _tab.TabPages.AddRange(new[] { tAmo, tRev, tPreg, tDet });
            // The fill-docked tab control is added before the header so the header, being later in
            // the collection, is docked first and claims the top 50 pixels; the tab control then
            // fills what remains below it.
            Controls.AddRange(new Control[] { _tab, pnlHeader });
        }

        // ══════════════════════════════ TAB 1: AMORTIZACIJA ═══════════════════
        private void KreirajTabAmo(TabPage tab)
        {
            // Outer panel of the depreciation tab; the filter is docked to the top, the buttons to
            // the bottom, and the grid is positioned manually between them.
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            // ── Filter panel ──────────────────────────────────────────────────
            var filterPanel = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(8) };

            // Mode radio
            var rbMjesecno = new RadioButton { Text = "Jedan mjesec", Location = new Point(10, 8), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Both radio buttons share filterPanel as their container, so checking one unchecks
            // the other.
            var rbPeriod   = new RadioButton { Text = "Period (od — do)", Location = new Point(140, 8), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            filterPanel.Controls.AddRange(new Control[] { rbMjesecno, rbPeriod });

            // Mjesec panel (default vidljiv)
            var pnlMjesec = new Panel { Location = new Point(8, 30), Size = new Size(400, 30), BackColor = Color.Transparent };
            pnlMjesec.Controls.Add(new Label { Text = "Godina:", Location = new Point(0, 7), AutoSize = true });
            // The default year comes from DobaviTekucuGodinu and must lie within 2000–2100,
            // because NumericUpDown rejects a Value outside its Minimum and Maximum.
            var numGodina = new NumericUpDown { Location = new Point(58, 4), Width = 72,
                Minimum = 2000, Maximum = 2100, Value = DobaviTekucuGodinu() };
            pnlMjesec.Controls.Add(numGodina);
            pnlMjesec.Controls.Add(new Label { Text = "Mjesec:", Location = new Point(142, 7), AutoSize = true });
            var cmbMjesec = new ComboBox { Location = new Point(196, 4), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbMjesec.Items.AddRange(new object[] { "01-Januar","02-Februar","03-Mart","04-April","05-Maj",
                "06-Juni","07-Juli","08-August","09-Septembar","10-Oktobar","11-Novembar","12-Decembar" });
            // The list starts with January, so the index is month minus one; ucitaj reads it back
            // as SelectedIndex + 1, and the "MM-" text prefix is never parsed. The default month
            // follows the calendar, not the year from DobaviTekucuGodinu.
            cmbMjesec.SelectedIndex = DateTime.Now.Month - 1;
            pnlMjesec.Controls.Add(cmbMjesec);
            filterPanel.Controls.Add(pnlMjesec);

            // Period panel (hidden default)
            var pnlPer = new Panel { Location = new Point(8, 30), Size = new Size(720, 30), BackColor = Color.Transparent, Visible = false };
            pnlPer.Controls.Add(new Label { Text = "Od:", Location = new Point(0, 7), AutoSize = true });
            // With the MM/yyyy format and the up-down style, only month and year are shown, but
            // Value still holds a full date; ucitaj reduces it to the first day of the month.
            var dtpOd = new DateTimePicker { Location = new Point(25, 3), Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy", ShowUpDown = true,
                Value = new DateTime(DateTime.Now.Year, 1, 1) };
            pnlPer.Controls.Add(dtpOd);
            pnlPer.Controls.Add(new Label { Text = "Do:", Location = new Point(145, 7), AutoSize = true });
            var dtpDo = new DateTimePicker { Location = new Point(170, 3), Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy", ShowUpDown = true,
                Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1) };
            pnlPer.Controls.Add(dtpDo);
            pnlPer.Controls.Add(new Label { Text = "Brzi odabir:", Location = new Point(295, 7), AutoSize = true });
            var cmbBrzi = new ComboBox { Location = new Point(375, 3), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // The labels of the last two quick choices use the year read here, once at build time,
            // while the handler reads the year again on every selection.
            int tekGodina = DobaviTekucuGodinu();
            cmbBrzi.Items.AddRange(new object[] { "--- odaberite ---",
                "Q1  (Jan - Mar)", "Q2  (Apr - Jun)", "Q3  (Jul - Sep)", "Q4  (Okt - Dec)",
                "I polugodište   (Jan - Jun)", "II polugodište  (Jul - Dec)",
                $"Cijela {tekGodina}. godina", $"Cijela {tekGodina-1}. godina" });
            cmbBrzi.SelectedIndex = 0;
            // Each quick choice sets both pickers to the first day of the start and end months,
            // and the end month counts as included. For Q2, Od becomes 1 April and Do becomes 1
            // June, which ucitaj expands to April, May and June. Index 0, the placeholder, matches
            // no case and leaves the dates unchanged.
            cmbBrzi.SelectedIndexChanged += (s, e) =>
            {
                int g = DobaviTekucuGodinu();
                switch (cmbBrzi.SelectedIndex)
                {
                    case 1: dtpOd.Value = new DateTime(g,1,1); dtpDo.Value = new DateTime(g,3,1); break;
                    case 2: dtpOd.Value = new DateTime(g,4,1); dtpDo.Value = new DateTime(g,6,1); break;
                    case 3: dtpOd.Value = new DateTime(g,7,1); dtpDo.Value = new DateTime(g,9,1); break;
                    case 4: dtpOd.Value = new DateTime(g,10,1);dtpDo.Value = new DateTime(g,12,1); break;
                    case 5: dtpOd.Value = new DateTime(g,1,1); dtpDo.Value = new DateTime(g,6,1); break;
                    case 6: dtpOd.Value = new DateTime(g,7,1); dtpDo.Value = new DateTime(g,12,1); break;
                    case 7: dtpOd.Value = new DateTime(g,1,1); dtpDo.Value = new DateTime(g,12,1); break;
                    // The last choice uses the year before the one from DobaviTekucuGodinu.
                    case 8: dtpOd.Value = new DateTime(g-1,1,1); dtpDo.Value = new DateTime(g-1,12,1); break;
                }
            };
            pnlPer.Controls.Add(cmbBrzi);
            filterPanel.Controls.Add(pnlPer);

            // Swap panels
            rbMjesecno.CheckedChanged += (s, e) => { pnlMjesec.Visible = rbMjesecno.Checked; pnlPer.Visible = !rbMjesecno.Checked; };
            rbPeriod.CheckedChanged   += (s, e) => { pnlPer.Visible = rbPeriod.Checked; pnlMjesec.Visible = !rbPeriod.Checked; };

            // Checkboxes - samo "Prikaži samo neknjižene"
            var chkSamoNeknjizeno = new CheckBox { Text = "Prikaži samo neknjižene u GK",
                Location = new Point(10, 68), AutoSize = true, Checked = true,
                Font = new Font("Segoe UI", 8.5f) };
            // This filter affects only what is displayed; the "post all" handler checks
            // KnjizenoUGKInt again on its own.
            filterPanel.Controls.Add(chkSamoNeknjizeno);

            // ✅ Chekbox za "Jedna temeljnica za cijeli period"
            var chkJednaTemeljnica = new CheckBox { Text = "Jedna temeljnica za cijeli period",
                Location = new Point(270, 68), AutoSize = true, Checked = false,
                Font = new Font("Segoe UI", 8.5f) };
            // The single-voucher option is read when posting, not when loading, so it can be
            // changed after loading.
            filterPanel.Controls.Add(chkJednaTemeljnica);

            // Btn takes the label, colour, x, y and width; this button sits at the right of the
            // filter row.
            var btnUcitaj = Btn("🔍  Učitaj", Color.FromArgb(30, 64, 115), 580, 64, 115);
            filterPanel.Controls.Add(btnUcitaj);
            pnl.Controls.Add(filterPanel);

            // ── Info labels ───────────────────────────────────────────────────
            var lblInfo = new Label { Location = new Point(8, 118), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(30,64,115) };
            // Shows the period, the number of rows shown and the number of unposted rows after
            // each load.
            pnl.Controls.Add(lblInfo);

            var lblSum  = new Label { Location = new Point(8, 135), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30,64,115) };
            // Shows the total amount of the rows currently shown.
            pnl.Controls.Add(lblSum);

            // ── Grid ──────────────────────────────────────────────────────────
            var grid = new DataGridView
            {
                Location = new Point(8, 155), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false, ColumnHeadersHeight = 33, RowTemplate = { Height = 26 },
                GridColor = Color.FromArgb(220, 225, 240)
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(30,64,115), ForeColor = Color.White, Font = new Font("Segoe UI",9f,FontStyle.Bold) };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248,250,255) };
            // Handling DataError suppresses the grid's default error dialog for values it cannot
            // format or parse.
            grid.DataError += (s, e) => { e.Cancel = true; };
            // The grid is not docked, so its size follows the panel by hand, leaving 210 pixels of
            // height for the filter, labels and button bar around its fixed top at y=155.
            pnl.Resize += (s, e) => { grid.Size = new Size(pnl.Width - 18, pnl.Height - 210); };
            pnl.Controls.Add(grid);

            // ── Action buttons ────────────────────────────────────────────────
            var btnKnjiziSve       = Btn("📚  Knjiži SVE u GK",       Color.FromArgb(39, 174, 96),  8,   0, 170);
            var btnKnjiziOdabrane  = Btn("✅  Knjiži odabrane",        Color.FromArgb(52, 152, 219), 188, 0, 155);
            var btnObrisiAmo       = Btn("🗑️  Obriši odabrane",       Color.FromArgb(231, 76, 60),  353, 0, 155);

            var pnlBtns = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Color.FromArgb(240, 243, 248) };
            // Btn gave these buttons y=0; they are moved to y=6 so they sit vertically inside the
            // 42-pixel bottom bar.
            btnKnjiziSve.Top = 6; btnKnjiziOdabrane.Top = 6; btnObrisiAmo.Top = 6;
            var lblHint = new Label { Text = "💡 Konto kolone su editabilne — kliknite na ćeliju za izmjenu prije knjiženja",
                Location = new Point(518, 12), AutoSize = true, Font = new Font("Segoe UI",8f), ForeColor = Color.FromArgb(100,100,180) };
            pnlBtns.Controls.AddRange(new Control[] { btnKnjiziSve, btnKnjiziOdabrane, btnObrisiAmo, lblHint });
            pnl.Controls.Add(pnlBtns);

            // ── Ucitaj ────────────────────────────────────────────────────────
            Action ucitaj = () =>
            {
                try
                {
                    // Lista mjeseci koje tražimo
                    var perioda = new List<(int god, int mj)>();
                    if (rbMjesecno.Checked)
                    {
                        // Single-month mode produces exactly one (year, month) pair.
                        perioda.Add(((int)numGodina.Value, cmbMjesec.SelectedIndex + 1));
                    }
                    else
                    {
                        // Both ends are moved to day 1, so the comparison and the month loop
                        // ignore the day. From 11/2023 to 02/2024 the loop yields 11/2023,
                        // 12/2023, 01/2024 and 02/2024.
                        var od = new DateTime(dtpOd.Value.Year, dtpOd.Value.Month, 1);
                        var dn = new DateTime(dtpDo.Value.Year, dtpDo.Value.Month, 1);
                        // A reversed range shows a warning and returns before the grid is touched,
                        // so the previous data stays visible.
                        if (od > dn)
                        {
                            MessageBox.Show("Period 'Od' mora biti ≤ 'Do'!", "Upozorenje",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        for (var cur = od; cur <= dn; cur = cur.AddMonths(1))
                            perioda.Add((cur.Year, cur.Month));
                    }

                    // Prikupi podatke za sva mjeseca
                    DataTable dt = new DataTable();
                    // dt starts with no columns; the first month's result supplies the schema
                    // through Clone, and every month's rows, including the first, are then copied
                    // in with ImportRow. perioda is never empty here, so the schema is always set.
                    bool first = true;
                    foreach (var p in perioda)
                    {
                        var tmp = _dal.DobaviStavkeAmortizacije(null, p.god, p.mj);
                        if (first) { dt = tmp.Clone(); first = false; }
                        foreach (DataRow r in tmp.Rows) dt.ImportRow(r);
                    }

                    // Only rows whose KnjizenoUGKInt reads exactly "0" are kept; DBNull becomes an
                    // empty string and is dropped as well.
                    if (chkSamoNeknjizeno.Checked)
                    {
                        var filtered = dt.Clone();
                        foreach (DataRow r in dt.Rows)
                            if (r["KnjizenoUGKInt"]?.ToString() == "0") filtered.ImportRow(r);
                        dt = filtered;
                    }

                    // The fixed columns are recreated before binding. Because the grid still
                    // auto-generates columns, any other fields in dt, such as KnjizenoUGKInt, are
                    // appended at binding time.
                    PostaviKoloneAmo(grid);
                    grid.DataSource = dt;
                    foreach (DataGridViewColumn c in grid.Columns) c.ReadOnly = c.Name != "KontoAmortizacije" && c.Name != "KontoIspravke";
                    // Posted rows get a green background here; the CellFormatting handler from
                    // PostaviKoloneAmo also recolours a row whenever its KnjizenoUGK cell is
                    // painted.
                    foreach (DataGridViewRow row in grid.Rows)
                        if (row.Cells["KnjizenoUGK"].Value?.ToString() == "Da")
                            row.DefaultCellStyle.BackColor = Color.FromArgb(230,255,230);

                    // The total and the unposted count cover the rows shown, so with the filter
                    // off the total includes posted rows. Amounts that do not parse are skipped,
                    // not counted as zero errors.
                    decimal sum = 0; int nk = 0;
                    foreach (DataRow r in dt.Rows)
                    {
                        if (decimal.TryParse(r["IznosAmortizacije"]?.ToString(), out decimal v)) sum += v;
                        if (r["KnjizenoUGKInt"]?.ToString() == "0") nk++;
                    }

                    // Opis perioda
                    string opis = perioda.Count == 1
                        ? $"{perioda[0].mj:00}/{perioda[0].god}"
                        : $"{perioda[0].mj:00}/{perioda[0].god} — {perioda.Last().mj:00}/{perioda.Last().god}";
                    lblInfo.Text = $"ℹ️  Period: {opis}  |  Prikazano stavki: {dt.Rows.Count}  |  " +
                                   $"Neknjiženih u GK: {nk}";
                    lblSum.Text  = $"Ukupan iznos amortizacije: {sum:N2} KM";
                }
                catch (Exception ex) { MessageBox.Show("Greška učitavanja:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };

            btnUcitaj.Click += (s, e) => ucitaj();

            // Posts every unposted row of the loaded table, whatever is selected, after a
            // confirmation that says whether one shared voucher or one voucher per month will be
            // created.
            btnKnjiziSve.Click += (s, e) =>
            {
                // The pattern match also binds dt; an unbound grid or an empty table stops here.
                if (!(grid.DataSource is DataTable dt) || dt.Rows.Count == 0) { MessageBox.Show("Nema podataka. Kliknite Učitaj.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var sve = new List<DataRow>();
                foreach (DataRow r in dt.Rows) if (r["KnjizenoUGKInt"]?.ToString() == "0") sve.Add(r);
                if (sve.Count == 0) { MessageBox.Show("Sve stavke su već knjižene u GK!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show($"Knjižiti {sve.Count} stavaka u Glavnu Knjiga?\n\n" +
                    $"Kreira se {(chkJednaTemeljnica.Checked ? "1 zajednička temeljnica" : "po 1 temeljnica za svaki period")}.",
                    "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The posting summary is shown inside KnjiziStavkeUGK; the reload afterwards
                // refreshes the posted flags and order numbers.
                KnjiziStavkeUGK(sve, chkJednaTemeljnica.Checked);
                ucitaj();
            };

            // Posts only the selected unposted rows, with no confirmation; posted rows in the
            // selection are skipped silently unless every selected row is posted.
            btnKnjiziOdabrane.Click += (s, e) =>
            {
                if (grid.SelectedRows.Count == 0) { MessageBox.Show("Odaberite stavke u gridu!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                var sel = new List<DataRow>();
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    // DataBoundItem is a DataRowView because the grid is bound to a DataTable, so
                    // the underlying DataRow can be taken from it.
                    var dr = ((DataRowView)row.DataBoundItem).Row;
                    if (dr["KnjizenoUGKInt"]?.ToString() == "0") sel.Add(dr);
                }
                if (sel.Count == 0) { MessageBox.Show("Sve odabrane stavke su već u GK!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                KnjiziStavkeUGK(sel, chkJednaTemeljnica.Checked);
                ucitaj();
            };

            // The reload runs whether or not the delete was confirmed or succeeded.
            btnObrisiAmo.Click += (s, e) =>
            {
                ObrisiOdabraneAmo(grid);
                ucitaj();
            };

            tab.Controls.Add(pnl);
            // Initial load while the form is being constructed.
            ucitaj();
        }

        // ══════════════════════════════ POSTAVI KOLONE ════════════════════════
        private void PostaviKoloneAmo(DataGridView grid)
        {
            // The grid is unbound before its columns are cleared, and the caller binds it again
            // right after this method returns.
            grid.DataSource = null; grid.Columns.Clear();
            // Each tuple holds the field, header, width, right-alignment flag and read-only flag.
            // The field is used as both DataPropertyName and Name, so later code finds cells by
            // data field name, for example "KnjizenoUGK" or "KontoIspravke".
            foreach (var (f, h, w, right, ro) in new[] {
                ("InvBroj","Inv. broj",88,false,true), ("NazivSredstva","Naziv",195,false,true),
                ("Godina","Godina",55,false,true), ("Mjesec","Mj.",38,false,true),
                ("IznosAmortizacije","Iznos amo. KM",110,true,true),
                ("BrojTemeljnice","Temeljnica",110,false,true), ("Proknjizeno","Proknjiženo",85,false,true),
                // editabilne
                ("KontoAmortizacije","K-Amortizacije",95,false,false),
                ("KontoIspravke","K-Ispravke",90,false,false),
                ("KnjizenoUGK","U GK",65,false,true), ("GK_BrNal","BRNAL",60,false,true),
            })
            {
                var c = new DataGridViewTextBoxColumn { DataPropertyName=f, Name=f, HeaderText=h, Width=w, ReadOnly=ro };
                if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // The editable account columns get a yellow cell background and a darker header so
                // they stand out from the read-only ones.
                if (!ro) { c.DefaultCellStyle.BackColor = Color.FromArgb(255,252,220); c.HeaderCell.Style.BackColor=Color.FromArgb(180,160,0); }
                grid.Columns.Add(c);
            }

            // Columns are rebuilt on every load, but the grid and its Tag persist, so the Tag acts
            // as a flag that attaches the formatting handler only once instead of stacking one
            // more handler per load.
            if (grid.Tag != null) return; // formatiranje se dodaje samo pri prvom učitavanju
            grid.Tag = "formatirano";
            // Changes only the displayed text; the bound rows keep their raw values, which is why
            // other code compares against "Da" and "0".
            grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.Value == null) return;
                string col = grid.Columns[e.ColumnIndex].Name;
                // Amounts are shown with two decimals and group separators from the current
                // culture; values that do not parse as decimal are shown unchanged.
                if (col == "IznosAmortizacije" && decimal.TryParse(e.Value.ToString(), out decimal a))
                { e.Value = a.ToString("N2"); e.FormattingApplied=true; return; }
                // Besides showing the status text, this recolours the whole row, overriding the
                // alternating-row colour: green for posted rows, white otherwise.
                if (col == "KnjizenoUGK")
                {
                    bool da = e.Value.ToString() == "Da";
                    e.Value = da ? "✅ Da" : "⏳ Ne"; e.FormattingApplied=true;
                    grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = da ? Color.FromArgb(228,255,228) : Color.White;
                    return;
                }
                // Any value other than "Da", including an empty one, is shown as not posted.
                if (col == "Proknjizeno")
                { e.Value = e.Value.ToString()=="Da" ? "✅ Da":"❌ Ne"; e.FormattingApplied=true; }
            };
        }

        // ══════════════════════════════ OBRIŠI ODABRANE AMO ══════════════════
        private void ObrisiOdabraneAmo(DataGridView grid)
        {
            var dt = grid.DataSource as DataTable;
            // Needs a bound table and at least one selected row.
            if (dt == null || grid.SelectedRows.Count == 0)
            { MessageBox.Show("Odaberite stavke za brisanje!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // Prikupi info o odabranim stavkama
            var stavke = new List<(int osId, int god, int mj, string invBroj)>();
            // One posted row anywhere in the selection cancels the whole delete before anything is
            // removed; the message names the first such row found.
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                var r = ((DataRowView)row.DataBoundItem).Row;
                if (r["KnjizenoUGKInt"]?.ToString() == "1")
                { MessageBox.Show($"Stavka {r["InvBroj"]} je već u GK — ne može se brisati!\nStornirajte GK nalog pa pokušajte ponovo.", "Nije moguće", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // When the result has no OsnovnoSredstvoID column, the ID stays 0 and the lookup
                // below searches for asset ID 0.
                int osId = 0;
                if (r.Table.Columns.Contains("OsnovnoSredstvoID"))
                    osId = Convert.ToInt32(r["OsnovnoSredstvoID"]);
                stavke.Add((osId, Convert.ToInt32(r["Godina"]), Convert.ToInt32(r["Mjesec"]), r["InvBroj"].ToString()));
            }

            if (MessageBox.Show($"Obrisati {stavke.Count} stavaka amortizacije?\n\n" +
                "⚠️ Ispravka vrijednosti na OS će biti vraćena!", "Potvrda",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // A separate OsnovnaSredstvaDAL instance is created for the deletes instead of using
            // _dal.
            var mgr = new OsnovnaSredstvaDAL();
            int obrisano = 0;
            var greske = new System.Text.StringBuilder();

            foreach (var (osId, god, mj, invBroj) in stavke)
            {
                try
                {
                    // Nađi ID stavke u StavkeAmortizacije
                    var rs = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT ID FROM StavkeAmortizacije WHERE OsnovnoSredstvoID=@os AND Godina=@g AND Mjesec=@m",
                        new System.Data.SqlClient.SqlParameter("@os", osId),
                        new System.Data.SqlClient.SqlParameter("@g", god),
                        new System.Data.SqlClient.SqlParameter("@m", mj));

                    // Items with no matching row are skipped without being counted or reported.
                    if (rs.Rows.Count == 0) continue;
                    int stavkaId = Convert.ToInt32(rs.Rows[0]["ID"]);
                    mgr.ObrisiAmortizaciju(stavkaId);
                    // Each item has its own try, so one failure is recorded with its inventory
                    // number and the loop continues with the rest.
                    obrisano++;
                }
                catch (Exception ex) { greske.AppendLine($"• {invBroj}: {ex.Message}"); }
            }

            // The summary uses the warning icon when at least one item failed.
            MessageBox.Show($"Obrisano: {obrisano}." +
                (greske.Length > 0 ? $"\n\nGreške:\n{greske}" : ""),
                "Rezultat", MessageBoxButtons.OK, greske.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        // ══════════════════════════════ KNJIŽI NA GK ═════════════════════════
        private void KnjiziStavkeUGK(List<DataRow> stavke, bool jednaTemeljnica)
        {
            // Rows are grouped by a "year-month" key so that each month can get its own voucher.
            var grupe = new Dictionary<string, List<DataRow>>();
            foreach (var r in stavke)
            {
                // Ending the row's pending edit makes the proposed values current before ImportRow
                // copies the row into the posting table.
                r.EndEdit(); // konto upravo izmijenjen u gridu
                // The month is zero-padded, so string order matches time order: "2024-03" sorts
                // before "2024-11", whereas an unpadded "2024-3" would sort after it.
                string k = $"{r["Godina"]}-{r["Mjesec"]:00}";
                if (!grupe.ContainsKey(k)) grupe[k] = new List<DataRow>();
                grupe[k].Add(r);
            }

            int ok=0, err=0; var sb = new System.Text.StringBuilder();

            // In single-voucher mode all groups go into one table and one call; on success every
            // row counts as posted, and any exception counts as one error with ok left at 0.
            if (jednaTemeljnica)
            {
                // Svi stavke → 1 DataTable → 1 temeljnica
                var sve = new DataTable(); bool first=true;
                foreach (var g in grupe.OrderBy(x => x.Key))
                {
                    var dt = StavkeUDataTable(g.Value);
                    // The first group's table is reused as the table that collects the rest.
                    if (first) { sve = dt; first=false; }
                    else foreach (DataRow r in dt.Rows) sve.ImportRow(r);
                }
                try
                {
                    // The voucher takes its year and month from the earliest key: with keys
                    // 2024-01 to 2024-03 the call gets 2024 and 1, with today as the posting date.
                    int god = int.Parse(grupe.Keys.OrderBy(x=>x).First().Split('-')[0]);
                    int mj  = int.Parse(grupe.Keys.OrderBy(x=>x).First().Split('-')[1]);
                    _gk.KnjiziAmortizacijuUGK(sve, DateTime.Today, god, mj);
                    ok = stavke.Count;
                }
                catch(Exception ex){ err++; sb.AppendLine(ex.Message); }
            }
            else
            {
                // Each month is posted separately in its own try, so a failing month does not stop
                // later ones. ok adds up the rows of successful months, and err counts failed
                // months.
                foreach (var g in grupe.OrderBy(x => x.Key))
                {
                    try
                    {
                        int god = int.Parse(g.Key.Split('-')[0]);
                        int mj  = int.Parse(g.Key.Split('-')[1]);
                        var dt = StavkeUDataTable(g.Value);
                        _gk.KnjiziAmortizacijuUGK(dt, DateTime.Today, god, mj);
                        ok += g.Value.Count;
                    }
                    catch(Exception ex){ err++; sb.AppendLine($"{g.Key}: {ex.Message}"); }
                }
            }

            string msg = $"✅ Proknjiženo: {ok} stavaka";
            // The error list is added only when at least one call failed, and it also switches the
            // icon to a warning.
            if (err>0) msg += $"\n\n⚠️ Greške ({err}):\n{sb}";
            MessageBox.Show(msg, "Rezultat", MessageBoxButtons.OK, err>0?MessageBoxIcon.Warning:MessageBoxIcon.Information);
        }

        private DataTable StavkeUDataTable(List<DataRow> redovi)
        {
            // An empty list returns a table with no columns, because there is no source row to
            // take a schema from.
            if (redovi.Count == 0) return new DataTable();
            // The copy shares the source schema but is detached from the grid's table, so posting
            // works on a snapshot of the values.
            var dt = redovi[0].Table.Clone();
            foreach (var r in redovi) dt.ImportRow(r);
            return dt;
        }

        // ══════════════════════════════ TAB 2: REVALORIZACIJA ════════════════
        private void KreirajTabRev(TabPage tab)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            pnl.Controls.Add(new Label { Text = "ℹ️  Odaberite stavku revalorizacije i unesite konto rezerve (npr. 330) za knjiženje u Glavnu Knjigu.",
                Location = new Point(8,8), AutoSize=true, ForeColor=Color.FromArgb(30,64,115), Font=new Font("Segoe UI",8.5f) });

            // Read-only grid with a fixed size; the actions below use only the first selected row.
            var grid = new DataGridView { Location = new Point(8,34), Size=new Size(1120,310), AllowUserToAddRows=false,
                AllowUserToDeleteRows=false, ReadOnly=true, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor=Color.White, BorderStyle=BorderStyle.FixedSingle, RowHeadersVisible=false,
                ColumnHeadersHeight=33, RowTemplate={Height=26} };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor=Color.FromArgb(30,64,115),ForeColor=Color.White,Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor=Color.FromArgb(248,250,255) };
            grid.DataError += (s,e)=>{ e.Cancel=true; };
            pnl.Controls.Add(grid);

            // Reloads the revaluation list. Optional columns are checked first, and constants are
            // substituted where they are missing, so the result always has KnjizenoUGK,
            // KnjizenoUGKInt, GK_BrNal and BrojTemeljnice for the handlers to read. Without a
            // KnjizenoUGK column every row reads "Ne" and 0.
            Action ucitajRev = () =>
            {
                try
                {
                    var dal = new OsnovnaSredstvaDAL();
                    bool imaGK  = dal.KolonaPostojiPublic("StavkeRevalorizacije", "KnjizenoUGK");
                    bool imaBRN = dal.KolonaPostojiPublic("StavkeRevalorizacije", "GK_BrNal");
                    bool imaTem = dal.KolonaPostojiPublic("StavkeRevalorizacije", "BrojTemeljnice");

                    // CONVERT style 104 turns the date into dd.mm.yyyy text, while ORDER BY still
                    // sorts on the stored date column, newest first.
                    string sql =
                        "SELECT sr.ID, os.InvBroj, os.Naziv," +
                        "CONVERT(NVARCHAR,sr.DatumRevalorizacije,104) AS Datum," +
                        "sr.StariIznos, sr.KoeficijentRevalorizacije AS Koeficijent," +
                        "sr.NoviIznos, sr.RazlikaRevalorizacije AS Razlika," +
                        "sr.StaraIspravka, sr.NovaIspravka," +
                        "os.KontoNabavke, os.KontoIspravke," +
                        (imaGK  ? "CASE sr.KnjizenoUGK WHEN 1 THEN N'Da' ELSE N'Ne' END AS KnjizenoUGK," +
                                  " CAST(sr.KnjizenoUGK AS INT) AS KnjizenoUGKInt," :
                                  "N'Ne' AS KnjizenoUGK, 0 AS KnjizenoUGKInt,") +
                        (imaBRN ? " sr.GK_BrNal,"   : " NULL AS GK_BrNal,") +
                        (imaTem ? " sr.BrojTemeljnice" : " NULL AS BrojTemeljnice") +
                        " FROM StavkeRevalorizacije sr JOIN OsnovnaSredstva os ON sr.OsnovnoSredstvoID = os.ID" +
                        " ORDER BY sr.DatumRevalorizacije DESC";

                    // Bound directly, so the grid's columns come from the query's column names.
                    grid.DataSource = DatabaseManager.Instance.IzvrsiUpit(sql);
                }
                catch(Exception ex){ MessageBox.Show("Greška: "+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            };
            ucitajRev();

            // ry is the vertical position of the next input row and grows by 36 pixels per row.
            int ry = 358;
            pnl.Controls.Add(new Label { Text="Konto rev. rezerve:", Location=new Point(8, ry+4), AutoSize=true });
            // Default account text; whatever the user types is trimmed and passed to the posting
            // call unchecked.
            var txtRevKonto = new TextBox { Location=new Point(145, ry), Width=80, Text="330" };
            pnl.Controls.Add(txtRevKonto);
            pnl.Controls.Add(new Label { Text="(konto kapitalnih rezervi — konta revalorizacije, npr. 330)",
                Location=new Point(235, ry+4), AutoSize=true, ForeColor=Color.Gray, Font=new Font("Segoe UI",8f) });
            ry += 36;
            pnl.Controls.Add(new Label { Text="Datum knjiženja u GK:", Location=new Point(8, ry+4), AutoSize=true });
            // The posting date defaults to the picker's initial value, the current date.
            var dtpRevDatum = new DateTimePicker { Location=new Point(165, ry), Width=130, Format=DateTimePickerFormat.Short };
            pnl.Controls.Add(dtpRevDatum);
            ry += 36;

            var btnProknjiziRev = Btn("🔄  Proknjizi u GK", Color.FromArgb(155,89,182), 8, ry, 170);
            btnProknjiziRev.Click += (s,e) =>
            {
                if (grid.SelectedRows.Count==0){ MessageBox.Show("Odaberite stavku!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
                var dr = ((DataRowView)grid.SelectedRows[0].DataBoundItem).Row;
                // An already posted row shows its existing order number instead of being posted
                // again.
                if (dr["KnjizenoUGKInt"]?.ToString()=="1") { MessageBox.Show($"Već proknjiženo! BRNAL: {dr["GK_BrNal"]}","Info",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }

                // The acquisition and depreciation accounts come from the asset through the join;
                // a DBNull value becomes an empty string.
                string kontoNab = dr["KontoNabavke"].ToString().Trim();
                string kontoIsp = dr["KontoIspravke"].ToString().Trim();
                string kontoRev = txtRevKonto.Text.Trim();

                try
                {
                    int revId    = Convert.ToInt32(dr["ID"]);
                    decimal razl = Convert.ToDecimal(dr["Razlika"]);
                    // The change in accumulated depreciation is new minus old: with NovaIspravka
                    // 1200 and StaraIspravka 1000 the value passed is 200.
                    decimal nvIsp= Convert.ToDecimal(dr["NovaIspravka"]) - Convert.ToDecimal(dr["StaraIspravka"]);
                    // The call returns the number of the new ledger order (BRNAL), which the
                    // balance check below uses.
                    int brnal    = _gk.KnjiziRevalorizacijuUGK(revId, dtpRevDatum.Value,
                        kontoNab, kontoIsp, kontoRev, razl, nvIsp,
                        dr["InvBroj"].ToString(), dr["Naziv"].ToString());

                    // The balance is checked right after posting; if it does not balance, the
                    // message shows the absolute difference, but it still uses the information
                    // icon.
                    var bi = _gk.ProvjeriBilans(brnal);
                    MessageBox.Show($"✅ Proknjiženo! BRNAL: {brnal}\nBilans: {(bi.Balancirano ? "✅ OK" : $"⚠️ razlika {Math.Abs(bi.Duguje-bi.Potrazuje):N2}")}","GK Knjiženje",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    ucitajRev();
                }
                catch(Exception ex){ MessageBox.Show("❌ "+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            };
            pnl.Controls.Add(btnProknjiziRev);

            var btnRefreshRev = Btn("🔄  Osvježi", Color.FromArgb(52,152,219), 190, ry, 100);
            btnRefreshRev.Click += (s,e) => ucitajRev();
            pnl.Controls.Add(btnRefreshRev);

            // ✅ Dugme za brisanje revalorizacije
            var btnObrisiRev = Btn("🗑️  Obriši odabranu", Color.FromArgb(231,76,60), 298, ry, 155);
            // Only an unposted revaluation can be deleted; a posted one must first have its ledger
            // order reversed, as the message says.
            btnObrisiRev.Click += (s,e) =>
            {
                if (grid.SelectedRows.Count==0){ MessageBox.Show("Odaberite stavku!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
                var dr = ((DataRowView)grid.SelectedRows[0].DataBoundItem).Row;
                if (dr["KnjizenoUGKInt"]?.ToString()=="1")
                { MessageBox.Show("Stavka je u GK — stornirajte GK nalog pa obrišite.","Nije moguće",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
                // The ID is read before confirmation so the delete call gets the row chosen when
                // the button was clicked.
                int revId = Convert.ToInt32(dr["ID"]);
                if (MessageBox.Show($"Obrisati revalorizaciju za {dr["InvBroj"]}?\n\n" +
                    "⚠️ Vrijednosti OS bit će vraćene na stanje prije revalorizacije!",
                    "Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                try
                {
                    new OsnovnaSredstvaDAL().ObrisiRevalorizaciju(revId);
                    MessageBox.Show("✅ Obrisano!","OK",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    ucitajRev();
                }
                catch(Exception ex){ MessageBox.Show("Greška:\n"+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            };
            pnl.Controls.Add(btnObrisiRev);

            tab.Controls.Add(pnl);
        }

        // ══════════════════════════════ TAB 3: PREGLED ════════════════════════
        private void KreirajTabPregled(TabPage tab)
        {
            var filter = new Panel { Dock=DockStyle.Top, Height=48, BackColor=Color.FromArgb(245,247,250) };
            filter.Controls.Add(new Label{Text="Od:",Location=new Point(10,15),AutoSize=true});
            // The date range defaults to 1 January of the calendar year through today.
            var dtpOd = new DateTimePicker{Location=new Point(35,11),Width=115,Format=DateTimePickerFormat.Short,Value=new DateTime(DateTime.Now.Year,1,1)};
            var dtpDo = new DateTimePicker{Location=new Point(195,11),Width=115,Format=DateTimePickerFormat.Short};
            filter.Controls.AddRange(new Control[]{dtpOd,new Label{Text="Do:",Location=new Point(165,15),AutoSize=true},dtpDo});
            var cmbTip = new ComboBox{Location=new Point(325,11),Width=120,DropDownStyle=ComboBoxStyle.DropDownList};
            // Index 0 means all types and is sent as null; every other item is sent as its own
            // text as the type code.
            cmbTip.Items.AddRange(new object[]{"Sve vrste","AMO","REV","NAB","RAS","STO","OTV"});
            cmbTip.SelectedIndex=0; filter.Controls.Add(cmbTip);

            var grid = new DataGridView { Dock=DockStyle.Fill, AllowUserToAddRows=false, AllowUserToDeleteRows=false,
                ReadOnly=true, SelectionMode=DataGridViewSelectionMode.FullRowSelect, BackgroundColor=Color.White, BorderStyle=BorderStyle.None, RowHeadersVisible=false,
                ColumnHeadersHeight=33, RowTemplate={Height=26} };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor=Color.FromArgb(30,64,115),ForeColor=Color.White,Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor=Color.FromArgb(248,250,255) };
            grid.DataError += (s,e)=>{e.Cancel=true;};

            var btnP = Btn("🔍  Prikaži",Color.FromArgb(30,64,115),460,11,110);
            btnP.Click += (s,e)=>{
                // Any failure shows the message and keeps the previous grid contents.
                try{ string tip=cmbTip.SelectedIndex==0?null:cmbTip.SelectedItem.ToString();
                    grid.DataSource=_gk.PregledNalogaOS(dtpOd.Value,dtpDo.Value,tip); }
                catch(Exception ex){MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            };
            filter.Controls.Add(btnP);

            var btnStorno = Btn("🔁  Storno naloga",Color.FromArgb(231,76,60),585,11,140);
            // Reverses the selected order: no selection or no bound table returns silently, and
            // the selected row must carry a BRNAL column from PregledNalogaOS.
            btnStorno.Click += (s,e)=>{
                if(grid.SelectedRows.Count==0) return;
                var dt=grid.DataSource as DataTable; if(dt==null) return;
                int br=Convert.ToInt32(((DataRowView)grid.SelectedRows[0].DataBoundItem).Row["BRNAL"]);
                if(MessageBox.Show($"Stornirati nalog {br}?","Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes)
                {try{ int stornoBrnal=_gk.StornoNaloga(br,DateTime.Today);
                    MessageBox.Show($"✅ Storno kreiran! Novi BRNAL: {stornoBrnal}","OK",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    // Reruns the listing with the current filter through the Prikaži button's
                    // handler, so the new reversing order appears.
                    btnP.PerformClick();}
                    catch(Exception ex){MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
            };
            filter.Controls.Add(btnStorno);
            // The grid is added before the filter so the filter, docked first, takes the top and
            // the grid fills the rest.
            tab.Controls.Add(grid); tab.Controls.Add(filter);
            btnP.PerformClick();
        }

        // ══════════════════════════════ TAB 4: DETALJI ════════════════════════
        private void KreirajTabDetalji(TabPage tab)
        {
            var filter = new Panel { Dock=DockStyle.Top, Height=48, BackColor=Color.FromArgb(245,247,250) };
            filter.Controls.Add(new Label{Text="Broj naloga (BRNAL):",Location=new Point(10,15),AutoSize=true});
            var txt=new TextBox{Location=new Point(172,11),Width=80};
            filter.Controls.Add(txt);
            // Header label that shows the selected order's totals and balance status; it turns
            // green when balanced and red otherwise.
            var lblZag=new Label{Dock=DockStyle.Top,Height=28,Font=new Font("Segoe UI",9f,FontStyle.Bold),
                Padding=new Padding(6,6,0,0),BackColor=Color.FromArgb(240,243,248)};
            var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
                ReadOnly=true,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,RowHeadersVisible=false,
                ColumnHeadersHeight=33,RowTemplate={Height=26}};
            grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(30,64,115),ForeColor=Color.White,Font=new Font("Segoe UI",9f,FontStyle.Bold)};
            grid.AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(248,250,255)};
            grid.DataError+=(s,e)=>{e.Cancel=true;};
            // Formats only the columns named exactly "duguje" and "potrazuje", as returned by
            // StavkeNaloga, to two decimals.
            grid.CellFormatting+=(s,e)=>{
                if(e.RowIndex<0||e.Value==null)return;
                string col=grid.Columns[e.ColumnIndex].Name;
                if((col=="duguje"||col=="potrazuje")&&decimal.TryParse(e.Value.ToString(),out decimal v))
                {e.Value=v.ToString("N2");e.FormattingApplied=true;}
            };
            var btn=Btn("🔍  Prikaži stavke",Color.FromArgb(30,64,115),270,11,145);
            btn.Click+=(s,e)=>{
                // Non-numeric input shows a warning and makes no ledger call.
                if(!int.TryParse(txt.Text,out int br)){MessageBox.Show("Unesite broj naloga!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                try{grid.DataSource=_gk.StavkeNaloga(br);
                    var bi=_gk.ProvjeriBilans(br);
                    // With Duguje 500 and Potražuje 450 the header ends with "RAZLIKA: 50.00" in
                    // red.
                    lblZag.Text=$"  Nalog {br}  |  Duguje: {bi.Duguje:N2} KM  |  Potražuje: {bi.Potrazuje:N2} KM  |  "+(bi.Balancirano?"✅ Bilans OK":$"⚠️ RAZLIKA: {Math.Abs(bi.Duguje-bi.Potrazuje):N2}");
                    lblZag.ForeColor=bi.Balancirano?Color.DarkGreen:Color.Red;}
                catch(Exception ex){MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            };
            filter.Controls.Add(btn);
            // Added in the order grid, header, filter so the filter is docked at the very top, the
            // header below it, and the grid fills the rest.
            tab.Controls.Add(grid); tab.Controls.Add(lblZag); tab.Controls.Add(filter);
        }

        // ══════════════════════════════ HELPERS ═══════════════════════════════
        private int DobaviTekucuGodinu()
        {
            // Uses the year from DobaviObrotiaPodatke when its Ucitano flag is set and the
            // calendar year otherwise; any exception also falls back to the calendar year. It is
            // called at build time and on every quick-period selection.
            try { var e = DatabaseManager.Instance.DobaviObrotiaPodatke(); return e.Ucitano ? e.Godina : DateTime.Now.Year; }
            catch { return DateTime.Now.Year; }
        }
        /// <summary>
        /// Creates an auto-sized label at the given position.
        /// </summary>
        private Label Lbl(string t,int x,int y) => new Label{Text=t,Location=new Point(x,y),AutoSize=true};

        /// <summary>
        /// Every action button on the form comes from here: flat, borderless, white bold text, a
        /// fixed height of 30, and the caller's colour, position and width.
        /// </summary>
        private Button Btn(string text, Color bg, int x, int y, int w)
        {
            var b = new Button { Text=text, Location=new Point(x,y), Size=new Size(w,30),
                BackColor=bg, ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0; return b;
        }
        /// <summary>
        /// A filter-row button: standard dark blue, fixed at y=13 and width 115, with the given
        /// click handler already attached.
        /// </summary>
        private Button DugmeFilter(string text, int x, EventHandler onClick)
        {
            var b = Btn(text, Color.FromArgb(30,64,115), x, 13, 115); b.Click+=onClick; return b;
        }
        /// <summary>
        /// Does nothing when the field has no column; otherwise shows and relabels the column.
        /// Right alignment is only ever added and never reset to the left.
        /// </summary>
        private void ShowCol(DataGridView g, string field, string header, int width, bool right=false)
        {
            if(!g.Columns.Contains(field)) return;
            g.Columns[field].Visible=true; g.Columns[field].HeaderText=header; g.Columns[field].Width=width;
            if(right) g.Columns[field].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
        }
    }
}
