/*
 * Lets the user compute depreciation rows for one month or a range of months, review them in a
 * grid, and then post or remove them. BtnIzracunaj_Click gets the (year, month) list from
 * DobaviPeriode and calls _dal.IzracunajAmortizacijuZaMjesec once per month. It tags every row
 * with a display Period and a sortable GodMj key and merges all rows into one DataTable bound to
 * _grid. KnjiziPeriod and ObrisiOdabraneStavke read that bound table together with the unbound
 * Odaberi checkbox column, so a calculation must run first. Both finish by rerunning the
 * calculation so the row statuses match the database, where a VecIzracunato value of "1" marks a
 * row as already posted.
 */
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OsnovnaSredstva.Forms
{
    public class AmortizacijaForm : Form
    {
        /// <summary>
        /// One DAL instance serves the whole form and is used for calculating, posting and deleting
        /// depreciation rows.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new();
        /// <summary>
        /// rbMjesecno and rbPeriod switch between pnlMjesecno (one year and month) and pnlPeriod (a
        /// month range); DobaviPeriode reads whichever one is checked.
        /// </summary>
        private RadioButton rbMjesecno, rbPeriod;
        private NumericUpDown numGodina;
        private ComboBox cmbMjesec;
        /// <summary>
        /// Both pickers show only MM/yyyy, and DobaviPeriode uses only their Year and Month, so the
        /// day part is always ignored.
        /// </summary>
        private DateTimePicker dtpOd, dtpDo;
        private ComboBox cmbBrziBiraci;
        /// <summary>
        /// Controls only how KnjiziPeriod numbers the temeljnica for the posted groups; it has no
        /// effect on the calculation.
        /// </summary>
        private CheckBox chkJednaTemeljnica;
        private DataGridView _grid;
        private Button btnIzracunaj, btnKnjiziSve, btnKnjiziOdabrano;
        private Label lblUkupno, lblBroj, lblPeriodInfo;
        private Panel pnlMjesecno, pnlPeriod;

        public AmortizacijaForm()
        {
            // The help hookup runs after the controls exist, so it attaches to a fully built form.
            InicijalizirajFormu();
            HelpService.Attach(this, "amortizacija.html");
        }

        private void InicijalizirajFormu()
        {
            Text = "📊  Obračun i knjiženje amortizacije";
            Size = new Size(1220, 720);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9);
            MinimumSize = new Size(1000, 600);

            // ── Header ───────────────────────────────────────────────────────
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 50,
                BackColor = Color.FromArgb(30, 64, 115) };
            pnlHeader.Controls.Add(new Label
            {
                Text = "  📊  Obračun i knjiženje amortizacije",
                ForeColor = Color.White, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // ── Kontrole ──────────────────────────────────────────────────────
            var c = new Panel { Dock = DockStyle.Top, Height = 105,
                BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(8) };

            // Radio Mjesec / Period
            rbMjesecno = new RadioButton { Text = "Jedan mjesec", Location = new Point(10, 10),
                AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            rbPeriod = new RadioButton { Text = "Period (od — do datuma)", Location = new Point(150, 10),
                AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            // Both radios raise CheckedChanged on every switch, so PrebaciBrziPeriod runs twice;
            // it is idempotent, so the second run changes nothing.
            rbMjesecno.CheckedChanged += (s, e) => PrebaciBrziPeriod();
            rbPeriod.CheckedChanged += (s, e) => PrebaciBrziPeriod();
            c.Controls.AddRange(new Control[] { rbMjesecno, rbPeriod });

            // Panel za mjesečni odabir
            pnlMjesecno = new Panel { Location = new Point(8, 32), Size = new Size(500, 36),
                BackColor = Color.Transparent };
            pnlMjesecno.Controls.Add(new Label { Text = "Godina:", Location = new Point(0, 9), AutoSize = true });
            // The default year comes from DobaviTekucuGodinu, which falls back to the system year
            // when the database value is unavailable.
            numGodina = new NumericUpDown { Location = new Point(55, 6), Width = 75,
                Minimum = 2000, Maximum = 2100, Value = DobaviTekucuGodinu() };
            pnlMjesecno.Controls.Add(numGodina);
            pnlMjesecno.Controls.Add(new Label { Text = "Mjesec:", Location = new Point(145, 9), AutoSize = true });
            cmbMjesec = new ComboBox { Location = new Point(200, 6), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbMjesec.Items.AddRange(new object[] { "01 - Januar", "02 - Februar", "03 - Mart", "04 - April",
                "05 - Maj", "06 - Juni", "07 - Juli", "08 - August", "09 - Septembar",
                "10 - Oktobar", "11 - Novembar", "12 - Decembar" });
            // The combo holds months 1–12 at indices 0–11, so the index is always month minus one;
            // DobaviPeriode and ObrisiOdabraneStavke add 1 back.
            cmbMjesec.SelectedIndex = DateTime.Now.Month - 1;
            pnlMjesecno.Controls.Add(cmbMjesec);
            c.Controls.Add(pnlMjesecno);

            // Panel za period od-do
            pnlPeriod = new Panel { Location = new Point(8, 32), Size = new Size(750, 36),
                BackColor = Color.Transparent, Visible = false };
            pnlPeriod.Controls.Add(new Label { Text = "Od:", Location = new Point(0, 9), AutoSize = true });
            dtpOd = new DateTimePicker { Location = new Point(25, 5), Width = 115,
                Format = DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy",
                ShowUpDown = true, Value = new DateTime(DateTime.Now.Year, 1, 1) };
            pnlPeriod.Controls.Add(dtpOd);
            pnlPeriod.Controls.Add(new Label { Text = "Do:", Location = new Point(150, 9), AutoSize = true });
            dtpDo = new DateTimePicker { Location = new Point(175, 5), Width = 115,
                Format = DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy",
                ShowUpDown = true, Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1) };
            pnlPeriod.Controls.Add(dtpDo);

            // Brzi odabir
            pnlPeriod.Controls.Add(new Label { Text = "Brzi odabir:", Location = new Point(305, 9), AutoSize = true });
            cmbBrziBiraci = new ComboBox { Location = new Point(390, 5), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            var tekucaG = DobaviTekucuGodinu();
            cmbBrziBiraci.Items.AddRange(new object[]
            {
                "--- odaberite ---",
                "Q1  (Jan - Mar)",
                "Q2  (Apr - Jun)",
                "Q3  (Jul - Sep)",
                "Q4  (Okt - Dec)",
                "I polugodište   (Jan - Jun)",
                "II polugodište  (Jul - Dec)",
                $"Cijela {tekucaG}. godina",
                $"Cijela {tekucaG - 1}. godina",
            });
            // Index 0 is the placeholder, and CmbBrziBiraci_Changed ignores it, so the preset
            // dates only apply once a real option is picked.
            cmbBrziBiraci.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so setting the initial index
            // does not overwrite the default Od/Do dates.
            cmbBrziBiraci.SelectedIndexChanged += CmbBrziBiraci_Changed;
            pnlPeriod.Controls.Add(cmbBrziBiraci);
            c.Controls.Add(pnlPeriod);

            // ── Opcija: JEDNA temeljnica za period ────────────────────────────
            chkJednaTemeljnica = new CheckBox
            {
                Text = "Jedna zajednička temeljnica za cijeli period",
                Location = new Point(10, 72),
                AutoSize = true,
                Checked = false,
                Font = new Font("Segoe UI", 8.5f)
            };
            // The grey label next to it explains the unchecked state, which is one temeljnica per
            // period.
            c.Controls.Add(chkJednaTemeljnica);
            c.Controls.Add(new Label
            {
                Text = "(odznačeno = zasebna temeljnica po periodu)",
                Location = new Point(320, 73), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Segoe UI", 8)
            });

            // Dugmad
            btnIzracunaj = Btn("🔢  Izračunaj", Color.FromArgb(52, 152, 219), 600, 15, 120);
            // Izračunaj rebuilds the grid from scratch; both posting buttons and the delete button
            // depend on the table it binds.
            btnIzracunaj.Click += BtnIzracunaj_Click;
            c.Controls.Add(btnIzracunaj);

            btnKnjiziOdabrano = Btn("✅  Knjiži odabrane", Color.FromArgb(39, 174, 96), 730, 15, 150);
            // false means only rows whose Odaberi box is ticked are posted; rows that are already
            // posted are skipped either way.
            btnKnjiziOdabrano.Click += (s, e) => KnjiziPeriod(false);
            c.Controls.Add(btnKnjiziOdabrano);

            btnKnjiziSve = Btn("📚  Knjiži SVE", Color.FromArgb(155, 89, 182), 890, 15, 120);
            // true ignores the Odaberi boxes and takes every row that is not yet posted.
            btnKnjiziSve.Click += (s, e) => KnjiziPeriod(true);
            c.Controls.Add(btnKnjiziSve);

            var btnObrisi = Btn("🗑️  Obriši odabrane", Color.FromArgb(231, 76, 60), 1020, 15, 155);
            btnObrisi.Click += (s, e) => ObrisiOdabraneStavke();
            c.Controls.Add(btnObrisi);

            // lblPeriodInfo shows the computed range after a calculation, and PrebaciBrziPeriod
            // clears it.
            lblPeriodInfo = new Label { Location = new Point(600, 52), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(30, 64, 115) };
            c.Controls.Add(lblPeriodInfo);

            // ── Donji red sa sumama ───────────────────────────────────────────
            var pnlSuma = new Panel { Dock = DockStyle.Bottom, Height = 38,
                BackColor = Color.FromArgb(240, 243, 248) };
            lblBroj = new Label { Location = new Point(10, 11), AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            lblUkupno = new Label { Location = new Point(320, 11), AutoSize = true,
                Font = new Font("Segoe UI", 9) };
            pnlSuma.Controls.AddRange(new Control[] { lblBroj, lblUkupno });

            // ── Grid ──────────────────────────────────────────────────────────
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, RowHeadersVisible = false,
                ColumnHeadersHeight = 35, RowTemplate = { Height = 26 },
                GridColor = Color.FromArgb(225, 230, 245)
            };
            // Header and alternating-row styles are purely visual; the green background for posted
            // rows is set separately per row.
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                { BackColor = Color.FromArgb(248, 250, 255) };

            // ── Formatiranje ─────────────────────────────────────────────────
            _grid.CellFormatting += Grid_CellFormatting;
            // Cancelling DataError hides the grid's default error dialog for a cell value it
            // cannot display or parse.
            _grid.DataError += (s, e) => { e.Cancel = true; };

            // WinForms docks from the back of the z-order, so pnlHeader (added last) takes the top
            // first, c sits under it, pnlSuma takes the bottom, and _grid fills what remains.
            Controls.AddRange(new Control[] { _grid, pnlSuma, c, pnlHeader });
        }

        // ── UI Toggle ────────────────────────────────────────────────────────
        private void PrebaciBrziPeriod()
        {
            // Switching mode discards the current results, so rows computed for one mode cannot be
            // posted after the user has changed the period inputs.
            bool isPeriod = rbPeriod.Checked;
            pnlMjesecno.Visible = !isPeriod;
            pnlPeriod.Visible   = isPeriod;
            lblPeriodInfo.Text  = "";
            // The DataSource is set to null before Columns.Clear, because manually added columns
            // would otherwise stay bound to the old table.
            _grid.DataSource = null;
            _grid.Columns.Clear();
            lblBroj.Text  = "";
            lblUkupno.Text = "";
        }

        private void CmbBrziBiraci_Changed(object sender, EventArgs e)
        {
            // The year comes from DobaviTekucuGodinu at the moment of selection, and every preset
            // starts and ends on the first day of a month.
            int g = DobaviTekucuGodinu();
            // Example: picking Q2 (index 2) with year 2024 sets Od to 04/2024 and Do to 06/2024,
            // which DobaviPeriode expands to three months.
            switch (cmbBrziBiraci.SelectedIndex)
            {
                case 1: dtpOd.Value = new DateTime(g,1,1); dtpDo.Value = new DateTime(g,3,1); break;
                case 2: dtpOd.Value = new DateTime(g,4,1); dtpDo.Value = new DateTime(g,6,1); break;
                case 3: dtpOd.Value = new DateTime(g,7,1); dtpDo.Value = new DateTime(g,9,1); break;
                case 4: dtpOd.Value = new DateTime(g,10,1); dtpDo.Value = new DateTime(g,12,1); break;
                case 5: dtpOd.Value = new DateTime(g,1,1);    dtpDo.Value = new DateTime(g,6,1); break;
                case 6: dtpOd.Value = new DateTime(g,7,1);    dtpDo.Value = new DateTime(g,12,1); break;
                case 7: dtpOd.Value = new DateTime(g,1,1);    dtpDo.Value = new DateTime(g,12,1); break;
                case 8: dtpOd.Value = new DateTime(g-1,1,1);  dtpDo.Value = new DateTime(g-1,12,1); break;
            }
        }

        // ── Izračunaj ────────────────────────────────────────────────────────
        private void BtnIzracunaj_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty list means start is after end; this is the only case in which
                // DobaviPeriode returns no periods.
                var perioda = DobaviPeriode();
                if (perioda.Count == 0)
                {
                    MessageBox.Show("Period 'Od' mora biti ≤ periodu 'Do'!",
                        "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // sveDt starts as an empty placeholder and is replaced by a clone of the first
                // month's schema, so every later month must return the same columns.
                var sveDt = new DataTable();
                bool prvaGrupa = true;

                foreach (var (god, mj) in perioda)
                {
                    // Each month is fetched separately; the resulting rows carry no month of their
                    // own until Period and GodMj are added below.
                    var dt = _dal.IzracunajAmortizacijuZaMjesec(god, mj);

                    // Dodaj kolone za period i GodMj
                    if (!dt.Columns.Contains("Period"))
                        dt.Columns.Add("Period", typeof(string));
                    if (!dt.Columns.Contains("GodMj"))
                        dt.Columns.Add("GodMj", typeof(string));

                    // Period is shown to the user as MM/yyyy, while GodMj is yyyy-MM; for example,
                    // year 2024 and month 3 give "03/2024" and "2024-03".
                    foreach (DataRow r in dt.Rows)
                    {
                        r["Period"] = $"{mj:00}/{god:0000}";
                        r["GodMj"]  = $"{god}-{mj:00}"; // key za grupisanje
                    }

                    // The clone is taken after Period and GodMj are added, so the merged table
                    // already has both columns when rows are imported.
                    if (prvaGrupa)
                    {
                        // Prvi put — kloniraj strukturu
                        sveDt = dt.Clone();
                        prvaGrupa = false;
                    }

                    // ImportRow copies each row into sveDt; the per-month tables are not kept.
                    foreach (DataRow r in dt.Rows)
                        sveDt.ImportRow(r);
                }

                // Postavi kolone za grid
                _grid.DataSource = null;
                // Manual columns are defined before binding so that their order, headers, widths
                // and alignment are fixed; DataPropertyName links each one to a table column.
                _grid.Columns.Clear();

                // Checkbox kolona
                _grid.Columns.Add(new DataGridViewCheckBoxColumn
                {
                    Name = "Odaberi", HeaderText = "✓", Width = 38, ReadOnly = false
                });

                // Period kolona
                var colPeriod = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "Period", Name = "Period",
                    HeaderText = "Period", Width = 80, ReadOnly = true,
                    Visible = rbPeriod.Checked
                };
                // The Period column is shown only in range mode, because in single-month mode
                // every row would show the same value.
                _grid.Columns.Add(colPeriod);

                // Each tuple is (table column, header, width, right-align). The four monetary
                // columns are right-aligned, and Grid_CellFormatting gives them N2 formatting.
                foreach (var (prop, naslov, sirina, desni) in new[]
                {
                    ("ID",                "ID",            50,  false),
                    ("InvBroj",           "Inv. broj",     88,  false),
                    ("Naziv",             "Naziv",        200,  false),
                    ("NabavnaVrijednost", "Nabavna KM",   110,  true),
                    ("IspravkaVrijednosti","Ispravka KM", 110,  true),
                    ("TekucaVrijednost",  "Sadašnja KM",  110,  true),
                    ("StopaAmortizacije", "Stopa %",       65,  false),
                    ("MjesecnaAmortizacija","Iznos amo. KM",115, true),
                    ("KontoAmortizacije", "K-Trošak",       90,  false),
                    ("KontoIspravke",     "K-Ispravka",     90,  false),
                    ("VecIzracunato",     "Status",        105,  false),
                })
                {
                    var col = new DataGridViewTextBoxColumn
                    {
                        DataPropertyName = prop, Name = prop,
                        HeaderText = naslov, Width = sirina, ReadOnly = true
                    };
                    // The alignment is set on the column's DefaultCellStyle, so it applies to
                    // every row of that column.
                    if (desni) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    _grid.Columns.Add(col);
                }

                // GodMj kolona (skrivena, za grupisanje)
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "GodMj", Name = "GodMj", Visible = false
                });

                // Binding happens after all columns exist; the unbound Odaberi column has no
                // DataPropertyName and is filled in per row below.
                _grid.DataSource = sveDt;

                // ID stays in the bound row for KnjiziGrupu and ObrisiOdabraneStavke but is hidden
                // from view.
                if (_grid.Columns.Contains("ID"))
                    _grid.Columns["ID"].Visible = false;

                // Bojenje
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    // Rows already posted start unticked and green; unposted rows start ticked, so
                    // Knjiži odabrane takes all of them unless the user unticks some.
                    bool ok = row.Cells["VecIzracunato"].Value?.ToString() == "1";
                    row.Cells["Odaberi"].Value = !ok;
                    if (ok) row.DefaultCellStyle.BackColor = Color.FromArgb(232, 255, 232);
                }

                // The totals are computed from sveDt, not from the grid, so they include every row
                // regardless of the checkboxes.
                AzurirajSumarni(sveDt, perioda.Count);

                // Info o periodu
                if (perioda.Count == 1)
                    lblPeriodInfo.Text = $"Period: {perioda[0].mjesec:00}/{perioda[0].godina}";
                else
                    lblPeriodInfo.Text = $"Perioda: {perioda.Count}  " +
                        $"({perioda.First().mjesec:00}/{perioda.First().godina} — {perioda.Last().mjesec:00}/{perioda.Last().godina})";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Greška izračuna:\n\n{ex.Message}", "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Knjiži za period (više mjeseci) ──────────────────────────────────
        private void KnjiziPeriod(bool svi)
        {
            // The pattern match both checks the type and captures the bound table; it fails when
            // Izračunaj has not run or PrebaciBrziPeriod has cleared the grid.
            if (!(_grid.DataSource is DataTable dt) || dt.Rows.Count == 0)
            {
                MessageBox.Show("Nema podataka. Kliknite 🔢 Izračunaj.", "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Skupi odabrane stavke
            var odabrano = new List<DataRow>();
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                // Convert.ToBoolean turns a null cell value into false, so a row whose box was
                // never set counts as unticked.
                bool op = Convert.ToBoolean(_grid.Rows[i].Cells["Odaberi"].Value);
                if (!svi && !op) continue;
                // Because the grid is bound to a DataTable, each DataBoundItem is a DataRowView,
                // and its Row gives access to hidden columns such as ID and GodMj.
                var r = ((DataRowView)_grid.Rows[i].DataBoundItem).Row;
                // Rows already posted are skipped even in "post all" mode, so a second run cannot
                // repost them.
                if (r["VecIzracunato"]?.ToString() == "1") continue;
                odabrano.Add(r);
            }

            // This message also appears in "post all" mode when every row in the table is already
            // posted.
            if (odabrano.Count == 0)
            {
                MessageBox.Show("Sve označene stavke su već proknjižene!", "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Grupiši po godina-mjesec
            var grupne = new Dictionary<string, List<DataRow>>();
            // Rows are grouped by GodMj, so each group holds the selected rows of exactly one year
            // and month.
            foreach (var r in odabrano)
            {
                string key = r["GodMj"]?.ToString() ?? "0-00";
                if (!grupne.ContainsKey(key)) grupne[key] = new List<DataRow>();
                grupne[key].Add(r);
            }

            // brojGrupa is the number of distinct months among the selected rows, which is also
            // the number of temeljnice created in separate mode.
            int brojGrupa = grupne.Count;
            string poruka = chkJednaTemeljnica.Checked
                ? $"Knjižiti {odabrano.Count} stavaka za {brojGrupa} period(a) u JEDNOJ temeljnici?"
                : $"Knjižiti {odabrano.Count} stavaka za {brojGrupa} period(a)?\n" +
                  $"Kreira se {brojGrupa} zasebnih temeljnica.";
            var odg = MessageBox.Show(poruka, "Potvrda knjiženja",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (odg != DialogResult.Yes) return;

            // Izvrši
            int uknjizeno = 0, greske = 0;
            var sbGreske  = new System.Text.StringBuilder();

            // The GodMj keys are zero-padded yyyy-MM strings, so sorting them as strings also
            // sorts them chronologically, and Substring(0,4)/(5,2) extract the year and month.
            if (chkJednaTemeljnica.Checked)
            {
                // Jedna temeljnica za sve periode
                string raniji = grupne.Keys.OrderBy(k => k).First();
                string kasniji = grupne.Keys.OrderBy(k => k).Last();
                // Example: keys "2024-01" to "2024-03" give AMO-2024-01-03, the full first key
                // followed by the month of the last key.
                string brTem = $"AMO-{raniji}-{kasniji.Substring(5,2)}";
                // All groups share this single brTem, but each group still passes its own year and
                // month to KnjiziGrupu.
                foreach (var kvp in grupne.OrderBy(k => k.Key))
                {
                    int g = int.Parse(kvp.Key.Substring(0, 4));
                    int m = int.Parse(kvp.Key.Substring(5, 2));
                    KnjiziGrupu(kvp.Value, g, m, brTem, ref uknjizeno, ref greske, sbGreske);
                }
            }
            else
            {
                // In separate mode, each month gets its own number, such as AMO-2024-03 for key
                // "2024-03".
                foreach (var kvp in grupne.OrderBy(k => k.Key))
                {
                    int god = int.Parse(kvp.Key.Substring(0, 4));
                    int mj  = int.Parse(kvp.Key.Substring(5, 2));
                    string brTem = $"AMO-{god:0000}-{mj:00}";
                    KnjiziGrupu(kvp.Value, god, mj, brTem, ref uknjizeno, ref greske, sbGreske);
                }
            }

            // The message reports the success and error counts that KnjiziGrupu accumulated
            // through its ref parameters across all groups.
            string rezultat = $"✅ Proknjiženo: {uknjizeno} stavaka";
            if (greske > 0) rezultat += $"\n\n⚠️ Greške ({greske}):\n{sbGreske}";
            MessageBox.Show(rezultat, "Rezultat knjiženja",
                MessageBoxButtons.OK, greske > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // The table is recalculated with the same period inputs, so the newly posted rows turn
            // green and drop out of the next posting run.
            BtnIzracunaj_Click(null, null);
        }

        /// <summary>
        /// Posts one month's rows under the given temeljnica number; uknjizeno and greske are
        /// passed by ref so the caller keeps running totals across groups.
        /// </summary>
        private void KnjiziGrupu(List<DataRow> redovi, int god, int mj,
            string brTemeljnice, ref int uknjizeno, ref int greske,
            System.Text.StringBuilder log)
        {
            // Each row has its own try block, so one failing row is logged and the remaining rows
            // of the group are still processed.
            foreach (var r in redovi)
            {
                try
                {
                    // The values are read from the bound row as the calculation returned them; a
                    // missing or non-numeric value throws and is counted as an error for that row.
                    int osID = Convert.ToInt32(r["ID"]);
                    decimal amort = Convert.ToDecimal(r["MjesecnaAmortizacija"]);
                    decimal nabV  = Convert.ToDecimal(r["NabavnaVrijednost"]);
                    decimal ispravka = Convert.ToDecimal(r["IspravkaVrijednosti"]);
                    string kT = r["KontoAmortizacije"].ToString()!;
                    string kI = r["KontoIspravke"].ToString()!;

                    // Each row is counted as posted only if _dal.KnjiziAmortizaciju returns
                    // without throwing.
                    _dal.KnjiziAmortizaciju(osID, god, mj, amort, nabV, ispravka, kT, kI, brTemeljnice);
                    uknjizeno++;
                }
                catch (Exception ex)
                {
                    // The log line names the row by InvBroj and MM/yyyy, and the caller appends
                    // these lines to its result message.
                    greske++;
                    log.AppendLine($"  • {r["InvBroj"]} ({mj:00}/{god}): {ex.Message}");
                }
            }
        }

        // ── Formatiranje grida ───────────────────────────────────────────────
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (row index -1) and null values keep their default display.
            if (e.RowIndex < 0 || e.Value == null) return;
            string col = _grid.Columns[e.ColumnIndex].Name;

            // The four monetary columns are reformatted as N2 in the current culture; values that
            // do not parse as decimal are left as they are.
            if (col is "NabavnaVrijednost" or "IspravkaVrijednosti"
                     or "TekucaVrijednost" or "MjesecnaAmortizacija")
            {
                if (decimal.TryParse(e.Value.ToString(), out decimal v))
                { e.Value = v.ToString("N2"); e.FormattingApplied = true; }
            }
            else if (col == "StopaAmortizacije")
            {
                if (decimal.TryParse(e.Value.ToString(), out decimal v))
                { e.Value = v.ToString("N2") + " %"; e.FormattingApplied = true; }
            }
            else if (col == "VecIzracunato")
            {
                // VecIzracunato values other than "1" display as not posted, which matches the
                // checks in KnjiziPeriod and BtnIzracunaj_Click.
                bool ok = e.Value?.ToString() == "1";
                e.Value = ok ? "✅ Proknjiženo" : "⏳ Nije";
                e.FormattingApplied = true;
                // The green background is applied again here because formatting runs each time a
                // cell is painted, so the colour also holds for rows shown later.
                if (ok) _grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(232, 255, 232);
            }
        }

        // ── Brisanje odabranih ───────────────────────────────────────────────
        private void ObrisiOdabraneStavke()
        {
            // Without a bound table there is nothing to delete, and the method returns without a
            // message.
            if (!(_grid.DataSource is DataTable dt)) return;

            var lista = new List<(int osID, string invBroj, int god, int mj)>();
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                // Posted rows start unticked after a calculation, so the user must tick them
                // before they can be deleted.
                if (!Convert.ToBoolean(_grid.Rows[i].Cells["Odaberi"].Value)) continue;
                var r = ((DataRowView)_grid.Rows[i].DataBoundItem).Row;
                // Only rows already posted qualify; ticked rows that are not posted are ignored
                // here.
                if (r["VecIzracunato"]?.ToString() != "1") continue; // samo proknjižene

                int id = Convert.ToInt32(r["ID"]);
                // Izvuci godinu/mjesec iz GodMj kolone ili koristi global picker
                int god = 0, mj = 0;
                // The month comes from the row's GodMj key, so in range mode each row is matched
                // to its own month and not to the pickers.
                if (r.Table.Columns.Contains("GodMj"))
                {
                    string[] parts = r["GodMj"].ToString()!.Split('-');
                    // GodMj "2024-03" splits into ["2024","03"], which gives god 2024 and mj 3.
                    if (parts.Length == 2) { god = int.Parse(parts[0]); mj = int.Parse(parts[1]); }
                }
                else
                {
                    god = (int)numGodina.Value;
                    mj  = cmbMjesec.SelectedIndex + 1;
                }
                lista.Add((id, r["InvBroj"].ToString()!, god, mj));
            }

            // The list is empty when no ticked row is also a posted row.
            if (lista.Count == 0)
            {
                MessageBox.Show(
                    "Označite proknjižene stavke za brisanje!\n\n" +
                    "• Stavke moraju biti proknjižene (zelene) da bi se obrisale\n" +
                    "• Stavke koje su već u GK ne mogu se brisati",
                    "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var odgovor = MessageBox.Show(
                $"Obrisati {lista.Count} stavaka amortizacije?\n\n" +
                $"⚠️ Ovo vraća ispravku vrijednosti na OS!\n" +
                $"Moguće samo ako stavke NISU prenesene u GK.",
                "Potvrda brisanja", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (odgovor != DialogResult.Yes) return;

            // The counters and log work the same way as in KnjiziPeriod; a failure on one item
            // does not stop the rest.
            int obrisano = 0, greske = 0;
            var sbLog = new System.Text.StringBuilder();

            foreach (var (osID, invBroj, god, mj) in lista)
            {
                // The StavkeAmortizacije ID is looked up by asset, year and month among posted
                // rows, and only the first match is used.
                try
                {
                    // Pronađi stavku po OS ID + god + mj
                    var dt2 = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT ID FROM StavkeAmortizacije " +
                        "WHERE OsnovnoSredstvoID=@os AND Godina=@g AND Mjesec=@m AND Proknjizeno=1",
                        new System.Data.SqlClient.SqlParameter[] {
                            new("@os", osID), new("@g", god), new("@m", mj) });

                    // If no posted row matches, the item is skipped and counted neither as deleted
                    // nor as an error.
                    if (dt2.Rows.Count == 0) continue;
                    int saID = Convert.ToInt32(dt2.Rows[0]["ID"]);
                    _dal.ObrisiAmortizaciju(saID);
                    obrisano++;
                }
                catch (Exception ex)
                {
                    greske++;
                    sbLog.AppendLine($"• {invBroj} ({mj:00}/{god}): {ex.Message}");
                }
            }

            string poruka = $"Obrisano: {obrisano} stavaka.";
            if (greske > 0) poruka += $"\n\nGreške ({greske}):\n{sbLog}";
            MessageBox.Show(poruka, "Rezultat",
                MessageBoxButtons.OK, greske > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // The table is recalculated so that the deleted rows show as not posted again.
            BtnIzracunaj_Click(null, null);
        }

        // ── Pomoćne metode ───────────────────────────────────────────────────

        /// <summary>Vraća listu (godina, mjesec) za odabrani raspon</summary>
        private List<(int godina, int mjesec)> DobaviPeriode()
        {
            // Returns one (year, month) tuple per month from the start month to the end month,
            // including both ends.
            var lista = new List<(int, int)>();

            int godOd, mjOd, godDo, mjDo;
            // In single-month mode the start and end are the same month, so the list has exactly
            // one entry.
            if (rbMjesecno.Checked)
            {
                godOd = godDo = (int)numGodina.Value;
                mjOd  = mjDo  = cmbMjesec.SelectedIndex + 1;
            }
            else
            {
                godOd = dtpOd.Value.Year;  mjOd = dtpOd.Value.Month;
                godDo = dtpDo.Value.Year;  mjDo = dtpDo.Value.Month;
            }

            var start = new DateTime(godOd, mjOd, 1);
            var end   = new DateTime(godDo, mjDo, 1);
            // A reversed range returns an empty list, and BtnIzracunaj_Click treats that as its
            // warning case.
            if (start > end) return lista; // prazno — trigger error

            // Stepping with AddMonths crosses year boundaries; for example, 11/2023 to 02/2024
            // yields (2023,11), (2023,12), (2024,1) and (2024,2).
            for (var d = start; d <= end; d = d.AddMonths(1))
                lista.Add((d.Year, d.Month));

            return lista;
        }

        /// <summary>
        /// brojPerioda comes from the caller because the table itself does not store how many
        /// months were requested.
        /// </summary>
        private void AzurirajSumarni(DataTable dt, int brojPerioda)
        {
            decimal ukupno  = 0;
            int neknjizeno  = 0, knjizeno = 0;
            // ukupno adds up MjesecnaAmortizacija for every row, posted or not; values that do not
            // parse are skipped.
            foreach (DataRow r in dt.Rows)
            {
                if (decimal.TryParse(r["MjesecnaAmortizacija"]?.ToString(), out decimal v))
                    ukupno += v;
                // Only the value "0" counts as unposted; any other value, including null, is
                // counted as posted.
                if (r["VecIzracunato"]?.ToString() == "0") neknjizeno++;
                else knjizeno++;
            }
            string periodTekst = brojPerioda == 1 ? "1 period" : $"{brojPerioda} perioda";
            lblBroj.Text   = $"Perioda: {periodTekst}  |  Stavki: {dt.Rows.Count}  " +
                             $"|  Neknjiženih: {neknjizeno}  |  Proknjiženih: {knjizeno}";
            // For example, rows of 120.50 and 79.50 give "Ukupan iznos: 200.00 KM", with
            // separators taken from the current culture.
            lblUkupno.Text = $"Ukupan iznos: {ukupno:N2} KM";
        }

        /// <summary>
        /// Returns the year from DobaviObrotiaPodatke when its Ucitano flag is set; otherwise, or
        /// on any exception, it returns the system year.
        /// </summary>
        private int DobaviTekucuGodinu()
        {
            try
            {
                var el = DatabaseManager.Instance.DobaviObrotiaPodatke();
                return el.Ucitano ? el.Godina : DateTime.Now.Year;
            }
            catch { return DateTime.Now.Year; }
        }

        /// <summary>
        /// Builds a flat, borderless button with white bold text at a fixed height of 30; x, y and
        /// w place and size it inside the controls panel.
        /// </summary>
        private Button Btn(string text, Color bg, int x, int y, int w)
        {
            var btn = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, 30),
                BackColor = bg, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // Setting BorderSize to 0 removes the outline that FlatStyle.Flat otherwise draws.
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }
    }
}
