/*
 * Dialog for entering or editing one fixed asset and, once the asset is saved, posting its
 * purchase invoice to the general ledger. The constructor builds five tabs in a fixed order and
 * then either loads the stored row for a positive id or fills defaults. Later tabs hook into
 * controls that earlier tabs create, so that order matters. Choosing a group pulls accounts, rate
 * and useful life into the other tabs, and rate and life recompute each other behind the
 * _sinkronizacijaStope guard. Supplier data flows through PopuniDobavljaca into Tab 1 and the Tab
 * 5 supplier account. Saving hands an OsnovnoSredstvo to the DAL, while posting builds a ledger
 * order and then adjusts it and adds a VAT row.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Models;

namespace OsnovnaSredstva.Forms
{
    public class OsnovnoSredstvoForm : Form
    {
        // ── Validacija konta ────────────────────────────────────────
        private void ProvjeriKonto(TextBox tb, string opis)
        {
            // Checks that a typed account exists and, if it does not, opens the account picker on
            // the same box. Blank input is accepted as it is. The lookup counts rows whose
            // right-trimmed konto equals the trimmed text. It has no ZaKontiranje filter, so an
            // account the picker would not list still passes here. Any database error is swallowed
            // and leaves the text unchanged. Wired to Leave of the amortization and allowance
            // account boxes on Tab 3.
            string kontoVal = tb.Text.Trim();
            if (string.IsNullOrEmpty(kontoVal)) return;
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT COUNT(*) AS cnt FROM Konta WHERE RTRIM(konto) = @k",
                    new System.Data.SqlClient.SqlParameter("@k", kontoVal));
                // COUNT(*) without GROUP BY returns one row, so the Rows.Count test only covers an
                // empty result table.
                bool nadjen = dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["cnt"]) > 0;
                if (!nadjen) OdaberiKonto(tb, opis);
            }
            catch { }
        }

        /// <summary>
        /// Modal account picker. It loads accounts flagged ZaKontiranje=1, ordered by konto, lets
        /// the user filter and choose a row, and writes only the trimmed konto into target.
        /// Cancelling, closing the window or clicking OK with no selected row leaves target
        /// unchanged. A load failure shows an error box instead of the dialog.
        /// </summary>
        private void OdaberiKonto(TextBox target, string opisKonta)
        {
            try
            {
                // konto is right-trimmed and a NULL opis becomes an empty string, so both columns
                // can be filtered as strings with LIKE.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT RTRIM(konto) AS konto, ISNULL(opis,'') AS opis FROM Konta WHERE ZaKontiranje=1 ORDER BY konto");
                var frm = new Form
                {
                    Text = $"Odabir konta — {opisKonta}",
                    Size = new Size(500, 350),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    Font = new Font("Segoe UI", 9.0f)
                };
                var txtFilter = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Pretraži (konto ili naziv)..." };
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AllowUserToAddRows = false, BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.None, RowHeadersVisible = false,
                    ColumnHeadersHeight = 30, RowTemplate = { Height = 24 }
                };
                grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
                };
                // Cancels grid data errors so a cell value the grid cannot show does not raise the
                // default error dialog.
                grid.DataError += (s, e) => e.Cancel = true;
                // Binding through a DataView lets the filter box narrow the rows in memory without
                // querying again.
                var dtView = new DataView(dt);
                grid.DataSource = dtView;
                // Fixed widths are set only when the query returned at least the two expected
                // columns.
                if (grid.Columns.Count >= 2)
                {
                    grid.Columns[0].Width = 100;
                    grid.Columns[1].Width = 330;
                }
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                txtFilter.TextChanged += (s, e) =>
                {
                    // Single quotes are doubled because RowFilter uses quoted string literals. For
                    // input o'b the filter becomes konto LIKE '%o''b%' OR opis LIKE '%o''b%', a
                    // substring match on either column. Empty input clears RowFilter and shows
                    // every row.
                    string f = txtFilter.Text.Trim().Replace("'", "''");
                    dtView.RowFilter = string.IsNullOrEmpty(f) ? "" : $"konto LIKE '%{f}%' OR opis LIKE '%{f}%'";
                };
                var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Color.FromArgb(245, 247, 250) };
                var btnOK = new Button
                {
                    Text = "✅  Odaberi", Location = new Point(290, 7),
                    Size = new Size(100, 28),
                    BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnOK.FlatAppearance.BorderSize = 0;
                btnOK.Click += (s, e) =>
                {
                    // With no row selected the click does nothing and the dialog stays open.
                    if (grid.SelectedRows.Count == 0) return;
                    // The cell is looked up by the column name konto, which is the alias in the
                    // query above.
                    target.Text = grid.SelectedRows[0].Cells["konto"].Value?.ToString()?.Trim() ?? "";
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };
                var btnCancel = new Button
                {
                    Text = "❌  Odustani", Location = new Point(395, 7),
                    Size = new Size(95, 28),
                    BackColor = Color.FromArgb(200, 200, 200), ForeColor = Color.Black,
                    FlatStyle = FlatStyle.Flat
                };
                btnCancel.FlatAppearance.BorderSize = 0;
                btnCancel.Click += (s, e) => { frm.DialogResult = DialogResult.Cancel; frm.Close(); };
                // Double-clicking a row goes through the same OK path, including its no-selection
                // check.
                grid.DoubleClick += (s, e) => btnOK.PerformClick();
                pnlBtn.Controls.AddRange(new Control[] { btnOK, btnCancel });
                // Added in this order so the top filter and the bottom panel dock first and the
                // grid fills the space left between them. WinForms lays out docked controls
                // starting from the end of the collection.
                frm.Controls.AddRange(new Control[] { grid, pnlBtn, txtFilter });
                // Blocks until the dialog closes. The OK handler has already written target by
                // then, so the returned DialogResult is not needed here.
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška učitavanja konta:\n" + ex.Message, "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asset data access: group and category lists, new inventory numbers, and loading,
        /// inserting and updating one asset.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();
        /// <summary>
        /// Used to look up a supplier by its code in the Komitenti table.
        /// </summary>
        private readonly KomitentiDAL _komDal = new KomitentiDAL();
        /// <summary>
        /// Asset ID from the constructor. 0 means a new asset, and only a positive value lets
        /// BtnKnjiziGK_Click post to the ledger. Nothing in this form changes it after
        /// construction.
        /// </summary>
        private int _id;
        private string _dobavljacKonto = ""; // PROTUKONTO za GK knjiženje
        /// <summary>
        /// True while code is writing the rate or life box, or while a record loads. It stops the
        /// other box's handler from recomputing in response.
        /// </summary>
        private bool _sinkronizacijaStope;

        // Tab 1 — Osnovno
        private TextBox txtInvBroj, txtNaziv, txtOpis;
        private ComboBox cmbGrupa, cmbKategorija, cmbStatus, cmbNacinNabavke;
        private DateTimePicker dtpNabavke, dtpAktivacije;
        private TextBox txtLokacija, txtOdgovornoLice, txtBrojRacuna, txtNapomena;
        private TextBox txtDobavljacSifra, txtDobavljacNaziv, txtDobavljacPDV;
        private Button btnOdaberiDobavljaca, btnOcistiDobavljaca;
        /// <summary>
        /// Tab 5 controls are kept in fields so other tabs' handlers and the posting click can read
        /// them. They stay null until KreirajTab5 runs, which is why several methods check them for
        /// null.
        /// </summary>
        private TextBox _txtKontoPDVUlazniTab5, _txtBrojRacunaTab5;
        private NumericUpDown _numStopaPDVTab5, _numIznosBezPDVTab5, _numPDVTab5;
        /// <summary>
        /// Code boxes filled by the location and responsible-person pickers. The save reads only
        /// the matching name boxes.
        /// </summary>
        private TextBox _txtLokacijaSifra, _txtOdgovornoLiceSifra;

        // Tab 2 — Financijski
        private NumericUpDown numNabavna, numIspravka, numStopa, numVijek;
        private ComboBox cmbMetoda;
        private Label lblSadašnja, lblAmoGodisnja, lblAmoMjesecna, lblAmoNapomena;

        // Tab 3 — Konta
        private TextBox txtKontoNabavke, txtKontoAmortizacije, txtKontoIspravke;
        /// <summary>
        /// Supplier account on Tab 5. It is the credit side of the posting and is filled
        /// automatically by the supplier lookups.
        /// </summary>
        private TextBox _txtKontoDobTab5;
        private DateTimePicker _dtpRacunTab5;
        private TabControl tabControl;

        /// <summary>
        /// An id greater than zero edits an existing asset, and 0 or less opens a blank one.
        /// </summary>
        public OsnovnoSredstvoForm(int id = 0)
        {
            _id = id;
            // Must run first, because UcitajPodatke and PostaviDefaulte write into the controls it
            // creates.
            InicijalizirajFormu();
            OsnovnaSredstva.Helpers.HelpService.Attach(this, "unos.html");
            // If no row matches the id, UcitajPodatke returns early and PostaviDefaulte is not
            // called, so the form stays as initialised, without defaults.
            if (id > 0) UcitajPodatke(id);
            else PostaviDefaulte();
        }

        // ── Layout ──
        private void InicijalizirajFormu()
        {
            Text = _id > 0 ? "✏️  Uređivanje osnovnog sredstva" : "➕  Novo osnovno sredstvo";
            Size = new Size(820, 660);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9.0f);

            // Header
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 55, BackColor = Color.FromArgb(30, 64, 115) };
            new Label
            {
                Text = _id > 0 ? "  ✏️  Uređivanje osnovnog sredstva" : "  ➕  Novo osnovno sredstvo",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            }.Also(l => pnlHeader.Controls.Add(l));

            // TabControl
            tabControl = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.0f) };
            var t1 = new TabPage("📋  Osnovni podaci");
            var t2 = new TabPage("💰  Financijski podaci");
            var t3 = new TabPage("📒  Kontni plan");
            var tNapomena = new TabPage("📝  Napomena");
            var tUlazniRacun = new TabPage("📥  Ulazni račun → GK");
            // Tabs are built in this order because KreirajTab5 wires its synchronisation to
            // txtBrojRacuna from Tab 1 and numNabavna from Tab 2. Those hooks are skipped if the
            // fields are still null.
            KreirajTab1(t1); KreirajTab2(t2); KreirajTab3(t3); KreirajTab4(tNapomena); KreirajTab5(tUlazniRacun);
            tabControl.TabPages.AddRange(new[] { t1, t2, t3, tNapomena, tUlazniRacun });

            // Dugmad
            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(245, 247, 250) };
            var btnSpremi = new Button
            {
                Text = "💾  Spremi",
                Size = new Size(115, 32),
                Location = new Point(590, 9),
                BackColor = Color.FromArgb(39, 174, 96),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
            };
            btnSpremi.FlatAppearance.BorderSize = 0;
            btnSpremi.Click += BtnSpremi_Click;

            var btnOdustani = new Button
            {
                Text = "❌  Odustani",
                Size = new Size(110, 32),
                Location = new Point(712, 9),
                BackColor = Color.FromArgb(231, 76, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOdustani.FlatAppearance.BorderSize = 0;
            // Closes without saving and without asking for confirmation.
            btnOdustani.Click += (s, e) => Close();

            pnlBtn.Controls.AddRange(new[] { btnSpremi, btnOdustani });
            // The header and button panel are added after the tab control, so they take the top
            // and bottom edges before the tab control fills the rest.
            Controls.AddRange(new Control[] { tabControl, pnlBtn, pnlHeader });
        }

        // ── Tab 1: Osnovno ──
        private void KreirajTab1(TabPage tab)
        {
            // Rows are placed by hand. y moves down 33 pixels per row, and by more before section
            // breaks.
            int y = 15;
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 5) };
            pnl.AutoScroll = true;

            // Inv broj
            pnl.Controls.Add(Lbl("Inventarni broj: *", 10, y));
            txtInvBroj = TB(165, y, 140);
            pnl.Controls.Add(txtInvBroj);
            // Auto replaces whatever was typed with a new number from the DAL.
            var btnAuto = Btn("Auto", 310, y, 55, Color.FromArgb(52, 152, 219), (s, e) => txtInvBroj.Text = _dal.GenerisiInvBroj());
            pnl.Controls.Add(btnAuto);
            y += 33;

            // Naziv
            pnl.Controls.Add(Lbl("Naziv sredstva: *", 10, y));
            txtNaziv = TB(165, y, 550); pnl.Controls.Add(txtNaziv);
            y += 33;

            pnl.Controls.Add(Lbl("Opis:", 10, y));
            txtOpis = TB(165, y, 550); pnl.Controls.Add(txtOpis);
            y += 33;

            // Grupa
            pnl.Controls.Add(Lbl("Grupa OS: *", 10, y));
            cmbGrupa = new ComboBox { Location = new Point(165, y), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbGrupa.Items.Add("-- Odaberite grupu --");
            // Each group after the placeholder is a ComboBoxItem holding the group ID and its
            // whole DataRow. CmbGrupa_Changed later reads that row for the default accounts, rate
            // and life.
            foreach (System.Data.DataRow r in _dal.DobaviGrupe().Rows)
                cmbGrupa.Items.Add(new ComboBoxItem(Convert.ToInt32(r["ID"]),
                    r["Sifra"]?.ToString() + "  —  " + r["Naziv"]?.ToString(), r));
            // The placeholder is selected before the change handler is attached, so no group logic
            // runs during construction.
            cmbGrupa.SelectedIndex = 0;
            // CmbGrupa_Changed writes to Tab 2 and Tab 3 controls. It only runs on later
            // selections, after all tabs exist.
            cmbGrupa.SelectedIndexChanged += CmbGrupa_Changed;
            pnl.Controls.Add(cmbGrupa);
            y += 33;

            // Kategorija
            pnl.Controls.Add(Lbl("Kategorija:", 10, y));
            cmbKategorija = new ComboBox { Location = new Point(165, y), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbKategorija.Items.Add("-- Odaberite kategoriju --");
            // The list is rebuilt on each group change.
            cmbKategorija.SelectedIndex = 0;
            pnl.Controls.Add(cmbKategorija);
            y += 33;

            // Datumi
            pnl.Controls.Add(Lbl("Datum nabavke: *", 10, y));
            dtpNabavke = new DateTimePicker { Location = new Point(165, y), Width = 140, Format = DateTimePickerFormat.Short };
            pnl.Controls.Add(dtpNabavke);
            pnl.Controls.Add(Lbl("Datum aktivacije: *", 330, y));
            dtpAktivacije = new DateTimePicker { Location = new Point(475, y), Width = 140, Format = DateTimePickerFormat.Short };
            pnl.Controls.Add(dtpAktivacije);
            y += 33;

            // Način nabavke
            pnl.Controls.Add(Lbl("Način nabavke:", 10, y));
            // Option order is stored. The save writes SelectedIndex + 1 and loading maps back with
            // value − 1, so Kupovina is 1 and Leasing is 5.
            cmbNacinNabavke = new ComboBox { Location = new Point(165, y), Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbNacinNabavke.Items.AddRange(new[] { "Kupovina", "Izgradnja", "Poklon", "Unos u kapital", "Leasing" });
            cmbNacinNabavke.SelectedIndex = 0;
            pnl.Controls.Add(cmbNacinNabavke);

            pnl.Controls.Add(Lbl("Status:", 375, y));
            cmbStatus = new ComboBox { Location = new Point(420, y), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is a blank entry. The save stores 1 (Aktivno) when it is selected, and
            // loading never selects it because of Math.Max(1, …). Otherwise the stored status
            // equals the index.
            cmbStatus.Items.AddRange(new[] { "", "Aktivno", "Prodano", "Rashodovano", "Otpisano" });
            cmbStatus.SelectedIndex = 1;
            pnl.Controls.Add(cmbStatus);
            y += 33;

            // Lokacija
            pnl.Controls.Add(Lbl("Lokacija:", 10, y));
            _txtLokacijaSifra = TB(165, y, 70);
            pnl.Controls.Add(_txtLokacijaSifra);
            txtLokacija = TB(240, y, 110);
            pnl.Controls.Add(txtLokacija);
            // The picker fills the code box from the os_Lokacije ID column and the name box from
            // Naziv.
            var btnSifraLok = Btn("...", 355, y, 30, Color.FromArgb(52,152,219), (s, e) =>
                OdaberiVrijednostIzTabele("SELECT ID, Naziv FROM os_Lokacije ORDER BY Naziv",
                    "ID", "Naziv", _txtLokacijaSifra, txtLokacija, "Odabir lokacije"));
            pnl.Controls.Add(btnSifraLok);
            pnl.Controls.Add(Lbl("Odgovorno lice:", 375, y));
            _txtOdgovornoLiceSifra = TB(470, y, 70);
            pnl.Controls.Add(_txtOdgovornoLiceSifra);
            txtOdgovornoLice = TB(545, y, 135);
            pnl.Controls.Add(txtOdgovornoLice);
            // Same picker for responsible persons, using the ID and ImePrezime columns of
            // os_OdgovornaLica.
            var btnSifraOL = Btn("...", 685, y, 30, Color.FromArgb(52,152,219), (s, e) =>
                OdaberiVrijednostIzTabele("SELECT ID, ImePrezime FROM os_OdgovornaLica ORDER BY ImePrezime",
                    "ID", "ImePrezime", _txtOdgovornoLiceSifra, txtOdgovornoLice, "Odabir odgovornog lica"));
            pnl.Controls.Add(btnSifraOL);
            y += 40;

            // Dobavljač — sekcijski separator
            var pnlSep = new Panel { Location = new Point(10, y), Size = new Size(760, 1), BackColor = Color.FromArgb(200, 210, 230) };
            pnl.Controls.Add(pnlSep);
            y += 6;

            var lblDobSec = new Label
            {
                Text = "DOBAVLJAČ  (iz Komitenti)",
                Location = new Point(10, y), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115)
            };
            pnl.Controls.Add(lblDobSec);
            y += 22;

            pnl.Controls.Add(Lbl("Šifra:", 10, y));
            txtDobavljacSifra = new TextBox
            {
                Location = new Point(165, y), Width = 90,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115),
            };
            // Enter looks the supplier up by code at once. Leave looks it up as well, so pressing
            // Enter and then leaving the box runs the lookup twice.
            txtDobavljacSifra.KeyPress += async (s, e) =>
            {
                if (e.KeyChar == (char)Keys.Enter)
                {
                    PovuciPoSifri(txtDobavljacSifra.Text.Trim());
                }
            };
            // Leaving a non-blank code box loads the supplier's name, VAT number and account, or
            // warns and clears them if the code is unknown.
            txtDobavljacSifra.Leave += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(txtDobavljacSifra.Text))
                    PovuciPoSifri(txtDobavljacSifra.Text.Trim());
            };
            pnl.Controls.Add(txtDobavljacSifra);
            // Dugme za otvaranje forme — gleda samo Komitenti (kao šifarnici)
            btnOdaberiDobavljaca = new Button
            {
                Text = "...", Location = new Point(260, y), Size = new Size(30, 22),
                BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOdaberiDobavljaca.FlatAppearance.BorderSize = 0;
            // The supplier picker fills the same fields through PopuniDobavljaca.
            btnOdaberiDobavljaca.Click += BtnOdaberiDobavljaca_Click;
            pnl.Controls.Add(btnOdaberiDobavljaca);

            var toolTipDob = new ToolTip();
            toolTipDob.SetToolTip(btnOdaberiDobavljaca, "Otvori pretragu dobavljača (Komitenti)");

            // Dugme za reset
            btnOcistiDobavljaca = new Button
            {
                Text = "✖", Location = new Point(295, y), Size = new Size(28, 22),
                BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnOcistiDobavljaca.FlatAppearance.BorderSize = 0;
            // Clearing also empties the Tab 5 supplier account.
            btnOcistiDobavljaca.Click += (s, e) => OcistiDobavljaca();
            pnl.Controls.Add(btnOcistiDobavljaca);

            var toolTipOcisti = new ToolTip();
            toolTipOcisti.SetToolTip(btnOcistiDobavljaca, "Ukloni odabranog dobavljača");

            pnl.Controls.Add(Lbl("PDV broj:", 380, y));
            // Name and VAT number are read-only. They change only through PopuniDobavljaca,
            // OcistiDobavljaca or loading a record.
            txtDobavljacPDV = new TextBox
            {
                Location = new Point(450, y), Width = 170,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 243, 248),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            pnl.Controls.Add(txtDobavljacPDV);
            y += 30;

            pnl.Controls.Add(Lbl("Naziv:", 10, y));
            txtDobavljacNaziv = new TextBox
            {
                Location = new Point(165, y), Width = 560,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 243, 248),
                ForeColor = Color.FromArgb(30, 64, 115),
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold)
            };
            pnl.Controls.Add(txtDobavljacNaziv);
            y += 30;

            pnl.Controls.Add(Lbl("Broj računa:", 10, y));
            // Its text is mirrored into the read-only invoice-number box on Tab 5.
            txtBrojRacuna = TB(165, y, 240); pnl.Controls.Add(txtBrojRacuna);

            tab.Controls.Add(pnl);
        }

        // ── Odabir vrijednosti iz proizvoljne SQL tabele ──
        private void OdaberiVrijednostIzTabele(string sql, string kolSifra, string kolNaziv,
            TextBox txtSifra, TextBox txtNaziv, string naslov)
        {
            // Generic picker for any query that returns a code column and a name column. On OK it
            // writes both columns into the given boxes. It has no cancel button, so closing the
            // window leaves both boxes unchanged. A load error shows a message box instead of the
            // dialog.
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql);
                var frm = new Form
                {
                    Text = naslov,
                    Size = new Size(520, 430),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    Font = new Font("Segoe UI", 9.0f)
                };
                var txtFilter = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Pretraži šifru ili naziv..." };
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AllowUserToAddRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };

                // A DataView over the loaded table lets the filter work without querying again.
                var view = new DataView(dt);
                grid.DataSource = view;

                txtFilter.TextChanged += (s, e) =>
                {
                    string f = txtFilter.Text.Trim().Replace("'", "''");
                    // Both columns are converted to strings so LIKE also works on a numeric ID
                    // column. Quotes are doubled as in OdaberiKonto. The column names go into the
                    // expression unquoted, so they must be plain identifiers.
                    view.RowFilter = string.IsNullOrWhiteSpace(f)
                        ? ""
                        : $"Convert({kolSifra}, 'System.String') LIKE '%{f}%' OR Convert({kolNaziv}, 'System.String') LIKE '%{f}%'";
                };

                var btnOK = new Button { Text = "Odaberi", Dock = DockStyle.Bottom, Height = 32 };
                btnOK.Click += (s, e) =>
                {
                    if (grid.SelectedRows.Count == 0) return;
                    // Cells are looked up by the column names passed in, which must match the
                    // query's column names.
                    txtSifra.Text = grid.SelectedRows[0].Cells[kolSifra].Value?.ToString()?.Trim() ?? "";
                    txtNaziv.Text = grid.SelectedRows[0].Cells[kolNaziv].Value?.ToString()?.Trim() ?? "";
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };
                grid.DoubleClick += (s, e) => btnOK.PerformClick();

                frm.Controls.Add(grid);
                frm.Controls.Add(btnOK);
                // The grid is added first so the button and filter dock at the edges before the
                // grid fills the rest.
                frm.Controls.Add(txtFilter);
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška pri učitavanju šifarnika:\n" + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// VAT = base × rate / 100, rounded to two decimals. For example, 1000.00 at 17% gives
        /// 170.00. Math.Round on decimal rounds halves to even, so 0.125 becomes 0.12. The result
        /// is clamped into the VAT box's range before it is assigned, and it overwrites any VAT
        /// typed by hand. Returns quietly while any Tab 5 amount box is still null.
        /// </summary>
        private void IzracunajPDVNaTab5()
        {
            if (_numIznosBezPDVTab5 == null || _numStopaPDVTab5 == null || _numPDVTab5 == null) return;
            decimal iznos = _numIznosBezPDVTab5.Value;
            decimal stopa = _numStopaPDVTab5.Value;
            decimal pdv = Math.Round(iznos * stopa / 100m, 2);
            if (pdv < _numPDVTab5.Minimum) pdv = _numPDVTab5.Minimum;
            if (pdv > _numPDVTab5.Maximum) pdv = _numPDVTab5.Maximum;
            _numPDVTab5.Value = pdv;
        }

        /// <summary>
        /// Otvara formu za odabir dobavljača (iz Komitenti) i popunjava polja.
        /// Radi kao drugi šifarnici (Lokacija, Odgovorno lice).
        /// </summary>
        private void BtnOdaberiDobavljaca_Click(object sender, EventArgs e)
        {
            // The result is applied only on OK, and the using block disposes the dialog
            // afterwards.
            using (var frm = new OdaberiDobavljacaForm())
            {
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    PopuniDobavljaca(
                        frm.OdabranaSifra,
                        frm.OdabranNaziv,
                        frm.OdabranPDVBroj,
                        frm.OdabranKonto);
                }
            }
        }

        /// <summary>
        /// Kad korisnik unese šifru direktno — odmah povuci PDV i Naziv iz Komitenti po šifri.
        /// </summary>
        private void PovuciPoSifri(string sifra)
        {
            // Blank codes are ignored. A row that is found goes through PopuniDobavljaca. An
            // unknown code shows a warning and clears the supplier fields and the Tab 5 supplier
            // account. Any exception is swallowed and leaves the fields as they were.
            if (string.IsNullOrWhiteSpace(sifra)) return;
            try
            {
                var red = _komDal.DobaviDobavljacaPoSifri(sifra);
                if (red != null)
                {
                    PopuniDobavljaca(
                        red["SIFRA"]?.ToString()?.Trim(),
                        red["Naziv"]?.ToString()?.Trim(),
                        red["PDVBroj"]?.ToString()?.Trim(),
                        red["KontoDobavljaca"]?.ToString()?.Trim());
                }
                else
                {
                    MessageBox.Show($"Dobavljač sa šifrom '{sifra}' nije pronađen u Komitenti tabeli!",
                        "Nije pronađen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    OcistiDobavljaca();
                }
            }
            catch { }
        }

        /// <summary>
        /// Centralno mjesto — popuni polja dobavljača u Tab 1 + automatski konto dobavljača.
        /// </summary>
        private void PopuniDobavljaca(string sifra, string naziv, string pdv, string konto)
        {
            // Null arguments become empty strings.
            txtDobavljacSifra.Text = sifra ?? "";
            txtDobavljacNaziv.Text = naziv ?? "";
            txtDobavljacPDV.Text = pdv ?? "";
            _dobavljacKonto = konto?.Trim() ?? "";

            // Account precedence: the supplier's own account wins. Without one, a Tab 5 box that
            // already has text is kept. Only an empty box falls back to the default supplier
            // account from DatabaseManager's settings. The null checks cover calls made before Tab
            // 5 exists.
            if (!string.IsNullOrWhiteSpace(_dobavljacKonto) && _txtKontoDobTab5 != null)
                _txtKontoDobTab5.Text = _dobavljacKonto;
            else if (_txtKontoDobTab5 != null && string.IsNullOrWhiteSpace(_txtKontoDobTab5.Text))
            {
                try
                {
                    // A failing settings call is ignored and leaves the Tab 5 box empty.
                    var e = DatabaseManager.Instance.DobaviObrotiaPodatke();
                    if (!string.IsNullOrWhiteSpace(e.KontoDobavljaca))
                    {
                        _txtKontoDobTab5.Text = e.KontoDobavljaca.Trim();
                        _dobavljacKonto = e.KontoDobavljaca.Trim();
                    }
                }
                catch { }
            }
        }

        private void OcistiDobavljaca()
        {
            // Clears the three supplier boxes, the stored supplier account and the Tab 5 supplier
            // account, even if that account was typed by hand.
            txtDobavljacSifra.Text = "";
            txtDobavljacNaziv.Text = "";
            txtDobavljacPDV.Text = "";
            _dobavljacKonto = "";
            if (_txtKontoDobTab5 != null) _txtKontoDobTab5.Text = "";
        }

        private void CmbGrupa_Changed(object sender, EventArgs e)
        {
            // The category list is rebuilt on every group change and reset to its placeholder, so
            // a category chosen earlier is dropped.
            cmbKategorija.Items.Clear();
            cmbKategorija.Items.Add("-- Odaberite kategoriju --");
            cmbKategorija.SelectedIndex = 0;
            var sel = cmbGrupa.SelectedItem as ComboBoxItem;
            // Selecting the placeholder string leaves accounts, rate and life as they were.
            if (sel == null) return;

            // Categories are loaded for the selected group ID and carry their own IDs for the
            // save.
            foreach (System.Data.DataRow r in _dal.DobaviKategorije(sel.ID).Rows)
                cmbKategorija.Items.Add(new ComboBoxItem(Convert.ToInt32(r["ID"]), r["Naziv"].ToString(), r));

            // Automatski popuni konta iz grupe
            var row = sel.Row;
            // The group's accounts overwrite the Tab 3 boxes, including values edited by hand.
            txtKontoNabavke.Text = row["KontoNabavke"].ToString();
            txtKontoAmortizacije.Text = row["KontoAmortizacije"].ToString();
            txtKontoIspravke.Text = row["KontoIspravke"].ToString();

            // Defaults apply only when positive. Setting the rate first makes life round(100 /
            // rate). Setting life then makes the rate round(100 / life, 2), but only if life
            // actually changed. Example: rate 15 sets life 7. A group life of 6 changes life and
            // turns the rate into 16.67, while a group life of 7 raises no change event and 15
            // stays.
            if (decimal.TryParse(row["DefaultStopa"].ToString(), out decimal st) && st > 0)
                numStopa.Value = st;
            if (int.TryParse(row["DefaultVijek"].ToString(), out int vij) && vij > 0)
                numVijek.Value = vij;
        }

        // ── Tab 2: Financijski ──
        private void KreirajTab2(TabPage tab)
        {
            int y = 15;
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };

            pnl.Controls.Add(Lbl("Nabavna vrijednost (KM):", 10, y));
            // Changes refresh the present-value preview. KreirajTab5 adds a second handler that
            // copies the value into the Tab 5 base amount.
            numNabavna = new NumericUpDown { Location = new Point(210, y), Width = 170, DecimalPlaces = 2, Maximum = 999_999_999, ThousandsSeparator = true };
            numNabavna.ValueChanged += (s, e) => AzurirajSadašnju();
            pnl.Controls.Add(numNabavna);
            y += 35;

            pnl.Controls.Add(Lbl("Ispravka vrijednosti (KM):", 10, y));
            // Allowance is subtracted from the purchase value for the present value and for the
            // declining-method base.
            numIspravka = new NumericUpDown { Location = new Point(210, y), Width = 170, DecimalPlaces = 2, Maximum = 999_999_999, ThousandsSeparator = true };
            pnl.Controls.Add(new Label
            {
                Text = "(unesite za stara sredstva — normalno je 0 za novo)",
                Location = new Point(388, y + 4), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Segoe UI", 8)
            });
            numIspravka.ValueChanged += (s, e) => AzurirajSadašnju();
            pnl.Controls.Add(numIspravka);
            y += 35;

            pnl.Controls.Add(new Label
            {
                Text = "Sadašnja vrijednost (KM):", Location = new Point(10, y), AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            });
            lblSadašnja = new Label
            {
                Text = "0,00 KM", Location = new Point(210, y), AutoSize = true,
                Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.DarkGreen
            };
            pnl.Controls.Add(lblSadašnja);

            var sep = new Panel { Location = new Point(10, y + 30), Size = new Size(620, 1), BackColor = Color.FromArgb(180, 200, 230) };
            pnl.Controls.Add(sep);
            y += 50;

            pnl.Controls.Add(new Label
            {
                Text = "GODIŠNJA stopa amortizacije (%):",
                Location = new Point(10, y + 3), AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115)
            });
            // Range 0–100. Its handler sets life = round(100 / rate). Math.Round on decimal rounds
            // halves to even, so 40% gives 100 / 40 = 2.5 and a life of 2.
            numStopa = new NumericUpDown { Location = new Point(210, y), Width = 100, DecimalPlaces = 2, Maximum = 100, Minimum = 0 };
            numStopa.ValueChanged += (s, e) =>
            {
                // Stopa se UVIJEK odnosi na GODIŠNJI obračun — nema auto-konverzije po mjesecima
                if (numStopa.Value > 0 && !_sinkronizacijaStope)
                {
                    // Detach, set, reattach. Otherwise VijekChanged would recompute the rate from
                    // the rounded life and overwrite what the user typed: 33 would give life 3 and
                    // then rate 33.33.
                    numVijek.ValueChanged -= VijekChanged;
                    numVijek.Value = Math.Round(100 / numStopa.Value);
                    numVijek.ValueChanged += VijekChanged;
                }
                // Runs on every rate change, including zero and changes made by VijekChanged.
                AzurirajSadašnju();
            };
            pnl.Controls.Add(numStopa);
            pnl.Controls.Add(new Label
            {
                Text = "← GODIŠNJA stopa (npr. 20% za 5 god.; 33,33% za 3 god.)",
                Location = new Point(318, y + 4), AutoSize = true,
                ForeColor = Color.FromArgb(150, 50, 0), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            });
            y += 35;

            pnl.Controls.Add(Lbl("Vijek trajanja (god.):", 10, y));
            // Range 0–500 years. 0 skips both the rate recomputation and the plausibility check in
            // AzurirajSadašnju.
            numVijek = new NumericUpDown { Location = new Point(210, y), Width = 80, Maximum = 500, Minimum = 0 };
            numVijek.ValueChanged += VijekChanged;
            pnl.Controls.Add(numVijek);
            pnl.Controls.Add(new Label
            {
                Text = "← automatski izračun iz stope (i obrnuto)",
                Location = new Point(298, y + 4), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Segoe UI", 8)
            });
            y += 35;

            pnl.Controls.Add(Lbl("Metoda amortizacije:", 10, y));
            cmbMetoda = new ComboBox { Location = new Point(210, y), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index order is stored: the save writes SelectedIndex + 1 as the method. Index 1
            // (declining) switches the preview base to the present value.
            cmbMetoda.Items.AddRange(new[] { "Proporcionalna (ravnomjerna)", "Degresivna (opadajuća)", "Funkcionalna norma" });
            cmbMetoda.SelectedIndex = 0;
            cmbMetoda.SelectedIndexChanged += (s, e) => AzurirajSadašnju();
            pnl.Controls.Add(cmbMetoda);
            y += 45;

            // Panel amortizacije info
            var pnlAmo = new Panel
            {
                Location = new Point(10, y), Size = new Size(630, 75),
                BackColor = Color.FromArgb(232, 245, 255), BorderStyle = BorderStyle.FixedSingle
            };
            pnlAmo.Controls.Add(new Label
            {
                Text = "Pregled obračuna amortizacije:", Location = new Point(10, 7),
                AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115)
            });
            // Text of these three labels is replaced by AzurirajSadašnju whenever amounts, rate,
            // life or method change.
            lblAmoGodisnja = new Label
            {
                Text = "Godišnja amo.:  0,00 KM/god", Location = new Point(10, 27),
                AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.DarkBlue
            };
            lblAmoMjesecna = new Label
            {
                Text = "Mjesečna amo.:  0,00 KM/mj", Location = new Point(270, 27),
                AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.DarkGreen
            };
            lblAmoNapomena = new Label
            {
                Text = "Knjiženje = Godišnja ÷ 12  (stopa je uvijek GODIŠNJA)",
                Location = new Point(10, 50), AutoSize = true,
                Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(150, 50, 0)
            };
            pnlAmo.Controls.AddRange(new Control[] { lblAmoGodisnja, lblAmoMjesecna, lblAmoNapomena });
            pnl.Controls.Add(pnlAmo);

            tab.Controls.Add(pnl);
        }

        // VijekChanged = stopaChanged za režim GODIŠNJA: Stopa = 100 / Vijek
        private void VijekChanged(object sender, EventArgs e)
        {
            // Life → rate: rate = round(100 / life, 2), so 3 years gives 33.33 and 6 gives 16.67.
            // The flag stops the rate handler from recomputing life from the new rate. Skipped
            // when life is 0 or a sync is already running, but the preview is refreshed either
            // way.
            if (numVijek.Value > 0 && !_sinkronizacijaStope)
            {
                _sinkronizacijaStope = true;
                numStopa.Value = Math.Round(100 / numVijek.Value, 2);
                _sinkronizacijaStope = false;
            }
            AzurirajSadašnju();
        }

        private void StopaChanged_Internal(object sender, EventArgs e) { }

        // ── Tab 3: Konta ──
        private void KreirajTab3(TabPage tab)
        {
            int y = 15;
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };

            // Glavni info
            new Label
            {
                // Describes the group-driven behaviour of CmbGrupa_Changed, which overwrites these
                // boxes on each group change.
                Text = "Kontne oznake se automatski popunjavaju iz Grupe OS.\nMožete ih ručno promijeniti za svako sredstvo posebno.",
                Location = new Point(10, y), AutoSize = true, ForeColor = Color.Gray
            }.Also(l => pnl.Controls.Add(l));
            y += 42;

            // Konto nabavke + dugme za odabir konta
            pnl.Controls.Add(Lbl("Konto nabavke OS:", 10, y));
            // Filled from the selected group, and its button opens the account picker. No Leave
            // check is attached to this box, unlike the two below.
            txtKontoNabavke = TB(220, y, 110); pnl.Controls.Add(txtKontoNabavke);
            new Label
            {
                Text = "(npr. 021, 022, 023...)",
                Location = new Point(390, y + 4), AutoSize = true, ForeColor = Color.Gray
            }.Also(l => pnl.Controls.Add(l));
            var btnKontoNab = Btn("...", 335, y, 30, Color.FromArgb(52, 152, 219), (s, e) =>
                OdaberiKonto(txtKontoNabavke, "Konto nabavke"));
            pnl.Controls.Add(btnKontoNab);
            y += 35;

            // Konto amortizacije + dugme za provjeru/izbor konta
            pnl.Controls.Add(Lbl("Konto troška amortizacije:", 10, y));
            new Label
            {
                Text = "(npr. 540, 541, 542...)",
                Location = new Point(390, y + 4), AutoSize = true, ForeColor = Color.Gray
            }.Also(l => pnl.Controls.Add(l));
            var btnKontoAmo = Btn("...", 335, y, 30, Color.FromArgb(52, 152, 219), (s, e) =>
                OdaberiKonto(txtKontoAmortizacije, "Konto amortizacije"));
            pnl.Controls.Add(btnKontoAmo);
            // The box is created after its button. The button's lambda reads the field only when
            // clicked, and by then it is assigned.
            txtKontoAmortizacije = TB(220, y, 110); pnl.Controls.Add(txtKontoAmortizacije);
            // Leaving the box runs ProvjeriKonto, which opens the picker when the typed account is
            // not in Konta.
            txtKontoAmortizacije.Leave += (s, e) => ProvjeriKonto(txtKontoAmortizacije, "Konto amortizacije");
            y += 35;

            // Konto ispravke
            pnl.Controls.Add(Lbl("Konto ispravke vrijednosti:", 10, y));
            new Label
            {
                Text = "(npr. 0291, 0292...)",
                Location = new Point(390, y + 4), AutoSize = true, ForeColor = Color.Gray
            }.Also(l => pnl.Controls.Add(l));
            txtKontoIspravke = TB(220, y, 110); pnl.Controls.Add(txtKontoIspravke);
            var btnKontoIsp = Btn("...", 335, y, 30, Color.FromArgb(52, 152, 219), (s, e) =>
                OdaberiKonto(txtKontoIspravke, "Konto ispravke"));
            pnl.Controls.Add(btnKontoIsp);
            // Same existence check on leaving the allowance account box.
            txtKontoIspravke.Leave += (s, e) => ProvjeriKonto(txtKontoIspravke, "Konto ispravke");
            y += 60;

            // Referentna tabela BiH
            var pnlRef = new Panel
            {
                Location = new Point(10, y), Size = new Size(600, 150),
                BackColor = Color.FromArgb(255, 253, 235), BorderStyle = BorderStyle.FixedSingle
            };
            new Label
            {
                // Static reference text only; nothing reads it.
                Text = "📌  Referentni kontni plan BiH:\n\n" +
                       "  020 — Zemljišta\n" +
                       "  021 — Građ. objekti     →  amo: 540   →  ispravka: 0291\n" +
                       "  022 — Oprema             →  amo: 541   →  ispravka: 0292\n" +
                       "  023 — Transport          →  amo: 542   →  ispravka: 0293\n" +
                       "  025 — Namještaj          →  amo: 543   →  ispravka: 0294",
                Location = new Point(10, 10), AutoSize = true,
                Font = new Font("Courier New", 8.5f)
            }.Also(l => pnlRef.Controls.Add(l));
            pnl.Controls.Add(pnlRef);

            tab.Controls.Add(pnl);
        }

        // ── Tab 4: Napomena ──
        private void KreirajTab4(TabPage tab)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };
            new Label
            {
                Text = "Napomena / dodatne informacije:",
                Location = new Point(10, 10), AutoSize = true
            }.Also(l => pnl.Controls.Add(l));
            // MaxLength limits typed text to 2000 characters. The save trims it before storing.
            txtNapomena = new TextBox
            {
                Location = new Point(10, 35), Size = new Size(750, 320),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                MaxLength = 2000
            };
            pnl.Controls.Add(txtNapomena);
            tab.Controls.Add(pnl);
        }

        // ── Logika: učitaj po ID ──
        private void UcitajPodatke(int id)
        {
            // Fills every tab from the stored row. If the row is missing, nothing is changed and
            // the blank form stays.
            var row = _dal.DobaviSredstvoPoID(id);
            if (row == null) return;
            // Set for the whole load so rate and life are taken exactly as stored instead of being
            // recomputed from each other. It is cleared near the end.
            _sinkronizacijaStope = true;

            // The inventory number is locked for existing assets.
            txtInvBroj.Text = row["InvBroj"].ToString(); txtInvBroj.ReadOnly = true; txtInvBroj.BackColor = Color.FromArgb(240, 243, 248);
            txtNaziv.Text = row["Naziv"].ToString();
            txtOpis.Text = row["Opis"].ToString();

            // Values are parsed from their string form. DBNull becomes an empty string and fails
            // to parse, so the control keeps its previous value.
            if (DateTime.TryParse(row["DatumNabavke"].ToString(), out DateTime dt0)) dtpNabavke.Value = dt0;
            if (DateTime.TryParse(row["DatumAktivacije"].ToString(), out DateTime dt1)) dtpAktivacije.Value = dt1;
            // Setting the purchase value also fires the Tab 5 sync, so the invoice base and VAT
            // follow the loaded amount.
            if (decimal.TryParse(row["NabavnaVrijednost"].ToString(), out decimal nv)) numNabavna.Value = nv;
            if (decimal.TryParse(row["IspravkaVrijednosti"].ToString(), out decimal iv)) numIspravka.Value = iv;
            if (decimal.TryParse(row["StopaAmortizacije"].ToString(), out decimal st)) numStopa.Value = st;
            if (int.TryParse(row["VijekTrajanja"].ToString(), out int vij)) numVijek.Value = vij;
            // Stored method and acquisition codes are 1-based. 0 or less clamps to the first
            // option.
            if (int.TryParse(row["MetodaAmortizacije"].ToString(), out int met)) cmbMetoda.SelectedIndex = Math.Max(0, met - 1);
            // Status 0 or less maps to index 1 (Aktivno). Otherwise the stored value is used as
            // the index.
            if (int.TryParse(row["Status"].ToString(), out int st2)) cmbStatus.SelectedIndex = Math.Max(1, st2);
            if (int.TryParse(row["NacinNabavke"].ToString(), out int nn)) cmbNacinNabavke.SelectedIndex = Math.Max(0, nn - 1);

            txtLokacija.Text = row["Lokacija"].ToString();
            txtOdgovornoLice.Text = row["OdgovornoLice"].ToString();
            txtBrojRacuna.Text = row["BrojRacuna"].ToString();
            txtKontoNabavke.Text = row["KontoNabavke"].ToString();
            txtKontoAmortizacije.Text = row["KontoAmortizacije"].ToString();
            txtKontoIspravke.Text = row["KontoIspravke"].ToString();
            txtNapomena.Text = row["Napomena"].ToString();
            // Popuni dobavljač blok iz baze — šifra je primarna
            string dobSifra = row["Dobavljac"].ToString().Trim();
            // The stored Dobavljac is treated as a code first. If Komitenti has it, name, VAT
            // number and account are filled. If not, the stored text is shown as the name and the
            // code box is emptied, and the save writes it back because it falls back to the name
            // when the code is blank. A lookup error shows the text as the name and leaves it in
            // the code box too.
            if (!string.IsNullOrWhiteSpace(dobSifra))
            {
                txtDobavljacSifra.Text = dobSifra;
                try
                {
                    var red = _komDal.DobaviDobavljacaPoSifri(dobSifra);
                    if (red != null)
                    {
                        txtDobavljacNaziv.Text = red["Naziv"].ToString().Trim();
                        txtDobavljacPDV.Text = red["PDVBroj"].ToString().Trim();
                        string kontoDobavljaca = red["KontoDobavljaca"]?.ToString()?.Trim() ?? "";
                        _dobavljacKonto = kontoDobavljaca;
                        // Unlike PopuniDobavljaca, there is no fallback here to the default
                        // supplier account.
                        if (!string.IsNullOrWhiteSpace(kontoDobavljaca) && _txtKontoDobTab5 != null)
                            _txtKontoDobTab5.Text = kontoDobavljaca;
                    }
                    else
                    {
                        // Šifra nije pronađena — prikaži šifru kao naziv
                        txtDobavljacNaziv.Text = dobSifra;
                        txtDobavljacSifra.Text = "";
                    }
                }
                catch { txtDobavljacNaziv.Text = dobSifra; }
            }

            // The group must be selected before the category, because the group change event
            // rebuilds the category list that the second loop searches.
            var grupaId = row["GrupaID"]; var katId = row["KategorijaID"];
            // Selecting the group runs CmbGrupa_Changed. It overwrites the three accounts and,
            // where the group has positive defaults, the rate and life.
            if (int.TryParse(grupaId.ToString(), out int gid))
                for (int i = 0; i < cmbGrupa.Items.Count; i++)
                    if (cmbGrupa.Items[i] is ComboBoxItem gi && gi.ID == gid) { cmbGrupa.SelectedIndex = i; break; }

            if (int.TryParse(katId.ToString(), out int kid))
                for (int i = 0; i < cmbKategorija.Items.Count; i++)
                    if (cmbKategorija.Items[i] is ComboBoxItem ki && ki.ID == kid) { cmbKategorija.SelectedIndex = i; break; }

            // Re-applied because the group change above replaced the stored accounts, rate and
            // life with the group's defaults.
            txtKontoNabavke.Text = row["KontoNabavke"].ToString();
            txtKontoAmortizacije.Text = row["KontoAmortizacije"].ToString();
            txtKontoIspravke.Text = row["KontoIspravke"].ToString();
            if (decimal.TryParse(row["StopaAmortizacije"].ToString(), out st)) numStopa.Value = st;
            if (int.TryParse(row["VijekTrajanja"].ToString(), out vij)) numVijek.Value = vij;
            // From here on the rate and life boxes recompute each other again on user edits.
            _sinkronizacijaStope = false;

            // One final preview refresh, since handlers fired during loading ran on partly filled
            // controls.
            AzurirajSadašnju();
        }

        private void PostaviDefaulte()
        {
            // A new asset gets a generated inventory number and today's date for both dates.
            txtInvBroj.Text = _dal.GenerisiInvBroj();
            dtpNabavke.Value = DateTime.Today;
            dtpAktivacije.Value = DateTime.Today;

            // Aktivna godina iz Obrotia FINANS postavki
            try
            {
                // If the settings report a loaded active year after 2000 that differs from the
                // current year, both dates move to the first day of the current month in that
                // year. Any failure is ignored and today's date stays.
                var eps = DatabaseManager.Instance.DobaviObrotiaPodatke();
                if (eps.Ucitano && eps.Godina > 2000)
                {
                    // Ako aktivna godina nije tekuća, postavi datum nabavke i aktivacije na 1. dan tekućeg mjeseca u aktivnoj godini
                    if (eps.Godina != DateTime.Now.Year)
                    {
                        dtpNabavke.Value = new DateTime(eps.Godina, DateTime.Now.Month, 1);
                        dtpAktivacije.Value = new DateTime(eps.Godina, DateTime.Now.Month, 1);
                    }
                }
            }
            catch { }
        }

        // ── Spremi ──
        private void BtnSpremi_Click(object sender, EventArgs e)
        {
            // Required: inventory number, name and a positive purchase value. Each failure shows a
            // warning and stops the save.
            if (string.IsNullOrWhiteSpace(txtInvBroj.Text)) { Upoz("Unesite inventarni broj!"); return; }
            if (string.IsNullOrWhiteSpace(txtNaziv.Text)) { Upoz("Unesite naziv sredstva!"); return; }
            if (numNabavna.Value <= 0) { Upoz("Nabavna vrijednost mora biti veća od nule!"); return; }

            // Stores the supplier code, or the displayed name when the code box is empty.
            string dobavljacVal = !string.IsNullOrWhiteSpace(txtDobavljacSifra.Text)
                ? txtDobavljacSifra.Text.Trim()
                : txtDobavljacNaziv.Text.Trim();
            // Method and acquisition type are stored as index + 1, and status as the index with
            // blank mapped to 1. A group or category left on its placeholder is stored as 0.
            // DobaviLokacijaID runs while this object is built, so an unknown location name is
            // inserted into OS_Lokacije before the asset itself is written.
            var os = new OsnovnoSredstvo
            {
                ID = _id,
                InvBroj = txtInvBroj.Text.Trim(),
                Naziv = txtNaziv.Text.Trim(),
                Opis = txtOpis.Text.Trim(),
                GrupaID = cmbGrupa.SelectedItem is ComboBoxItem gi ? gi.ID : 0,
                KategorijaID = cmbKategorija.SelectedItem is ComboBoxItem ki ? ki.ID : 0,
                DatumNabavke = dtpNabavke.Value.Date,
                DatumAktivacije = dtpAktivacije.Value.Date,
                NabavnaVrijednost = numNabavna.Value,
                IspravkaVrijednosti = numIspravka.Value,
                StopaAmortizacije = numStopa.Value,
                VijekTrajanja = (int)numVijek.Value,
                Metoda = (MetodaAmortizacije)(cmbMetoda.SelectedIndex + 1),
                Status = (StatusSredstva)(cmbStatus.SelectedIndex > 0 ? cmbStatus.SelectedIndex : 1),
                NacinNabavke = (OsnovnaSredstva.Models.NacinNabavke)(cmbNacinNabavke.SelectedIndex + 1),
                Lokacija = txtLokacija.Text.Trim(),
                LokacijaID = DobaviLokacijaID(txtLokacija.Text.Trim()),
                OdgovornoLice = txtOdgovornoLice.Text.Trim(),
                Dobavljac = dobavljacVal,
                BrojRacuna = txtBrojRacuna.Text.Trim(),
                KontoNabavke = txtKontoNabavke.Text.Trim(),
                KontoAmortizacije = txtKontoAmortizacije.Text.Trim(),
                KontoIspravke = txtKontoIspravke.Text.Trim(),
                Napomena = txtNapomena.Text.Trim()
            };

            try
            {
                // _id decides between update and insert.
                if (_id > 0) _dal.AzurirajSredstvo(os);
                else _dal.DodajSredstvo(os);
                MessageBox.Show($"✅  Sredstvo '{os.Naziv}' uspješno sačuvano!", "Uspjeh",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes only after a successful save. On an error it stays open with the
                // entered data.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška pri čuvanju:\n\n" + ex.Message, "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Live procjena sadašnje vrijednosti.</summary>
        private void AzurirajSadašnju()
        {
            // Present value = purchase − allowance. Colour: red below 10% of the purchase value,
            // orange below 30%, green otherwise. For 10,000.00, a present value of 500.00 is red
            // and 2,500.00 is orange.
            decimal nabavna = numNabavna.Value;
            decimal ispravka = numIspravka.Value;
            decimal sadasnja = nabavna - ispravka;
            decimal stopa = numStopa.Value;

            lblSadašnja.Text = sadasnja.ToString("N2") + " KM";
            lblSadašnja.ForeColor = sadasnja < nabavna * 0.1m ? Color.Red
                                  : sadasnja < nabavna * 0.3m ? Color.DarkOrange : Color.DarkGreen;

            // Amortizacija live
            if (lblAmoGodisnja == null || lblAmoMjesecna == null) return;

            // Figures are shown only when both the rate and the purchase value are positive;
            // otherwise the labels show a grey prompt. The return above covers calls made before
            // the summary labels exist.
            if (stopa > 0 && nabavna > 0)
            {
                // Degresivna koristi neotpisanu (sadašnju) vrijednost kao osnovu
                bool degresivna = cmbMetoda != null && cmbMetoda.SelectedIndex == 1;
                // The declining method (index 1) uses the present value as its base, so allowance
                // lowers the figure. The other methods use the purchase value.
                decimal osnova  = degresivna ? sadasnja : nabavna;

                // Stopa = uvijek GODIŠNJA — Godišnja amo. = Osnova × Stopa% / 100
                decimal godisnja = Math.Round(osnova * stopa / 100m, 2);
                // Example: a base of 10,000.00 at 20% gives 2,000.00 a year and 166.67 a month.
                // The monthly figure is rounded from the already rounded yearly one.
                decimal mjesecna = Math.Round(godisnja / 12m, 2);

                lblAmoGodisnja.Text = $"Godišnja amo.:  {godisnja:N2} KM/god";
                lblAmoMjesecna.Text = $"Mjesečna amo.:  {mjesecna:N2} KM/mj";
                lblAmoGodisnja.ForeColor = Color.DarkBlue;
                lblAmoMjesecna.ForeColor = Color.DarkGreen;

                // Provjeri plaušibilnost: Vijek × godišnja ≈ nabavna
                if (numVijek.Value > 0)
                {
                    // Plausibility check: yearly amount × life compared with the purchase value,
                    // warning when they differ by more than 0.5% and the method is not declining.
                    // 33.33% over 3 years on 10,000.00 gives 9,999.00, off by 1.00 against a
                    // tolerance of 50.00, so there is no warning. With life 0 the note keeps its
                    // previous text.
                    decimal ukPreko = godisnja * (int)numVijek.Value;
                    decimal razlika = Math.Abs(ukPreko - nabavna);
                    if (razlika > nabavna * 0.005m && !degresivna)
                        lblAmoNapomena.Text = $"⚠️ Za {(int)numVijek.Value} god. = {ukPreko:N2} KM  (nabavna: {nabavna:N2} KM)";
                    else
                        lblAmoNapomena.Text = "Knjiženje = GODIŠNJA ÷ 12  —  stopa je uvijek GODIŠNJA";
                }
            }
            else
            {
                lblAmoGodisnja.Text = "Godišnja amo.:  unesite nabavnu vrijednost i stopu";
                lblAmoMjesecna.Text = "Mjesečna amo.:  —";
                lblAmoGodisnja.ForeColor = Color.Gray;
                lblAmoMjesecna.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Labels sit 4 pixels below the row's y so their text lines up with the 23-pixel text
        /// boxes at the same y.
        /// </summary>
        private Label Lbl(string t, int x, int y) =>
            new Label { Text = t, Location = new Point(x, y + 4), AutoSize = true };

        /// <summary>
        /// Text box at a given position and width with the shared row height of 23.
        /// </summary>
        private TextBox TB(int x, int y, int w) =>
            new TextBox { Location = new Point(x, y), Width = w, Height = 23 };

        /// <summary>
        /// Small buttons share a height of 22, white text and a flat borderless style, and get
        /// their click handler here.
        /// </summary>
        private Button Btn(string text, int x, int y, int w, Color bg, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, 22),
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Shared warning box used by the save validations.
        /// </summary>
        private void Upoz(string msg) =>
            MessageBox.Show(msg, "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // ── Knjiženje u GK ──
        private void BtnKnjiziGK_Click(object sender, EventArgs e)
        {
            // Posting needs a saved asset, because the ledger order is tied to _id.
            if (_id <= 0)
            {
                MessageBox.Show("Najprije snimite OS!", "Upozorenje",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The supplier account on Tab 5 is the credit side and must be filled.
            if (string.IsNullOrWhiteSpace(_txtKontoDobTab5.Text))
            {
                MessageBox.Show("Unesite konto dobavljača!", "Upozorenje",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ── Validacija konta nabavke OS ──
            string kontoSredstva = txtKontoNabavke?.Text?.Trim() ?? "";
            // The asset account comes from Tab 3, not Tab 5. It is the debit account for the net
            // amount.
            if (string.IsNullOrWhiteSpace(kontoSredstva))
            {
                MessageBox.Show(
                    "Unesite konto nabavke OS (Tab Kontni plan)!",
                    "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string kontoDob = _txtKontoDobTab5.Text.Trim();
            string kontoPDV = _txtKontoPDVUlazniTab5?.Text?.Trim() ?? "";
            decimal iznosBezPDV = _numIznosBezPDVTab5.Value;
            decimal iznosPDV = _numPDVTab5.Value;
            string brojDok = _txtBrojRacunaTab5?.Text?.Trim() ?? "";
            string sifraDobavljaca = txtDobavljacSifra?.Text?.Trim() ?? "";
            // Either amount being positive is enough, so a VAT-only invoice passes this check.
            if (iznosBezPDV <= 0 && iznosPDV <= 0)
            {
                MessageBox.Show("Unesite iznos računa!", "Upozorenje",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                var dal = new GlavnaKnjigaDAL();
                // With VAT present, its account must exist before anything is posted, so a missing
                // VAT account stops here without writing any row.
                if (iznosPDV > 0 && !dal.KontoPostoji(kontoPDV))
                {
                    MessageBox.Show($"Konto PDV ulaznog '{kontoPDV}' ne postoji u kontnom planu!", "Upozorenje",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Receives only the net amount as the debit value. It returns the order number
                // that the following statements use as brnal.
                int brnal = dal.KnjiziNabavkuUGK(
                    _id,
                    _dtpRacunTab5.Value,
                    kontoSredstva,
                    kontoDob,
                    iznosBezPDV,  // DUG: samo nabavna vrijednost
                    txtInvBroj.Text.Trim(),
                    txtNaziv.Text.Trim(),
                    brojDok,
                    sifraDobavljaca);
                // Ažuriraj ukupan POTRAZUJE iznos (bezPDV + pdv) na redovima konta dobavljača
                decimal iznosSaPDV = iznosBezPDV + iznosPDV;
                // Supplier rows of this order that carry a credit get the gross amount, so credit
                // = net + VAT. Net 1,000.00 and VAT 170.00 give 1,170.00, which matches the asset
                // debit of 1,000.00 plus the VAT debit of 170.00 added below. Rows are matched by
                // brnal, trimmed konto and potrazuje > 0.
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "UPDATE GlavnaKnjiga SET potrazuje=@pot " +
                    "WHERE brnal=@b AND RTRIM(konto)=@k AND potrazuje > 0",
                    new System.Data.SqlClient.SqlParameter("@pot", iznosSaPDV),
                    new System.Data.SqlClient.SqlParameter("@b", brnal),
                    new System.Data.SqlClient.SqlParameter("@k", kontoDob.Trim()));

                // Red 2: Ulazni PDV (DUG) — ako ima iznos PDV i konto PDV
                if (iznosPDV > 0 && !string.IsNullOrWhiteSpace(kontoPDV))
                {
                  // Provjeri da konto postoji u Konta tabeli prije INSERT-a
                  if (dal.KontoPostoji(kontoPDV))
                  DatabaseManager.Instance.IzvrsiUTransakciji((conn, tr) =>
                  {
                    // Inside one transaction, the next rbr is the order's highest rbr + 1, or 1
                    // for an empty order, and the VAT debit row is then inserted with that number.
                    var cmdR = new System.Data.SqlClient.SqlCommand(
                        "SELECT ISNULL(MAX(rbr),0)+1 FROM GlavnaKnjiga WHERE brnal=@b", conn, tr);
                    cmdR.Parameters.AddWithValue("@b", brnal);
                    int nextRbr = Convert.ToInt32(cmdR.ExecuteScalar());
                    // Red 2: DUG Ulazni PDV sa brojem dokumenta
                    var cmdPDV = new System.Data.SqlClient.SqlCommand(
                        "INSERT INTO GlavnaKnjiga (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,opis,brojdok,datdok) " +
                        "VALUES (@brnal,@rbr,@datnal,@konto,@tip,@ana,@dug,@pot,@opis,@brojdok,@datdok)", conn, tr);
                    cmdPDV.Parameters.AddWithValue("@brnal",  brnal);
                    cmdPDV.Parameters.AddWithValue("@rbr",    nextRbr);
                    // The order date and the document date both take the date part of the invoice
                    // date from Tab 5.
                    cmdPDV.Parameters.AddWithValue("@datnal", _dtpRacunTab5.Value.Date);
                    cmdPDV.Parameters.AddWithValue("@konto",  kontoPDV);
                    cmdPDV.Parameters.AddWithValue("@tip",    "");
                    cmdPDV.Parameters.AddWithValue("@ana",    "");
                    cmdPDV.Parameters.AddWithValue("@dug",    iznosPDV);
                    cmdPDV.Parameters.AddWithValue("@pot",    0.00m);
                    // The description joins the inventory number and the asset name, trimmed so
                    // empty parts leave no trailing space.
                    cmdPDV.Parameters.AddWithValue("@opis",   $"Ulazni PDV {txtInvBroj.Text.Trim()} {txtNaziv.Text.Trim()}".Trim());
                    cmdPDV.Parameters.AddWithValue("@brojdok", brojDok);
                    cmdPDV.Parameters.AddWithValue("@datdok",  _dtpRacunTab5.Value.Date);
                    cmdPDV.ExecuteNonQuery();
                  });
                }

                // The status is written only after every step succeeded. The catch shows the
                // failure in red.
                lblGKStatus.Text = $"Nalog je kreiran u GK. Broj naloga: {brnal}";
                lblGKStatus.ForeColor = Color.DarkGreen;
                MessageBox.Show($"Nabavka je uspješno proknjižena u GK.\nBroj naloga: {brnal}",
                    "GK", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblGKStatus.Text = "Greška pri knjiženju u GK.";
                lblGKStatus.ForeColor = Color.DarkRed;
                MessageBox.Show("Greška pri knjiženju:\n" + ex.Message, "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Created in KreirajTab5. The property gives BtnKnjiziGK_Click read access to it.
        /// </summary>
        private Label _lblGKStatus;
        private Label lblGKStatus => _lblGKStatus;

        // ── Tab 5: Ulazni račun → GK ──
        private void KreirajTab5(TabPage tab)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };
            int y = 10;

            // Naslov
            pnl.Controls.Add(new Label
            {
                Text = "Knjiženje nabavke OS u Elsoftdoo Finans Glavnu Knjigu",
                Location = new Point(10, y), AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(30, 64, 115)
            });
            y += 32;

            // Info
            var pnlInfo = new Panel
            {
                Location = new Point(10, y), Size = new Size(720, 42),
                BackColor = Color.FromArgb(232, 245, 255), BorderStyle = BorderStyle.FixedSingle
            };
            // Describes the order's three sides: asset debit, VAT debit and supplier credit.
            pnlInfo.Controls.Add(new Label
            {
                Text = "ℹ️ Kreira se nalog: D Konto OS (bez PDV), D Ulazni PDV, P Konto dobavljača.",
                Location = new Point(8, 10), AutoSize = true, Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(30, 64, 115)
            });
            pnl.Controls.Add(pnlInfo);
            y += 54;

            // Datum računa
            pnl.Controls.Add(Lbl("Datum računa:", 10, y));
            var dtpRacun = new DateTimePicker { Location = new Point(195, y), Width = 130, Format = DateTimePickerFormat.Short };
            // Kept in a field for BtnKnjiziGK_Click and the input-document button.
            _dtpRacunTab5 = dtpRacun;
            pnl.Controls.Add(dtpRacun);
            y += 35;

            // Broj računa
            pnl.Controls.Add(Lbl("Broj računa:", 10, y));
            // Read-only mirror of the Tab 1 invoice number. It starts with that box's current text
            // and is kept in sync by the TextChanged hook near the end of this method.
            _txtBrojRacunaTab5 = new TextBox
            {
                Location = new Point(195, y), Width = 180,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 243, 248),
                Text = txtBrojRacuna?.Text ?? ""
            };
            pnl.Controls.Add(_txtBrojRacunaTab5);
            y += 35;

            // Iznos bez PDV
            pnl.Controls.Add(Lbl("Iznos bez PDV:", 10, y));
            // Starts from the purchase value at creation time and is overwritten whenever the
            // purchase value changes. The user can still edit it between changes.
            _numIznosBezPDVTab5 = new NumericUpDown
            {
                Location = new Point(195, y), Width = 140,
                DecimalPlaces = 2, Maximum = 999_999_999, ThousandsSeparator = true,
                Value = numNabavna != null ? numNabavna.Value : 0
            };
            pnl.Controls.Add(_numIznosBezPDVTab5);
            y += 35;

            // Stopa PDV
            pnl.Controls.Add(Lbl("Stopa PDV %:", 10, y));
            // Default VAT rate of 17%. Changing it recomputes the VAT amount.
            _numStopaPDVTab5 = new NumericUpDown
            {
                Location = new Point(195, y), Width = 90,
                DecimalPlaces = 2, Maximum = 100, Minimum = 0, Value = 17
            };
            // Kad se promijeni stopa — preračunaj PDV na Tab 5
            _numStopaPDVTab5.ValueChanged += (s, e) => IzracunajPDVNaTab5();
            pnl.Controls.Add(_numStopaPDVTab5);
            y += 35;

            // Iznos PDV
            pnl.Controls.Add(Lbl("Iznos PDV:", 10, y));
            // Editable VAT amount, recomputed whenever the base or the rate changes, so a hand
            // edit lasts only until then.
            _numPDVTab5 = new NumericUpDown
            {
                Location = new Point(195, y), Width = 140,
                DecimalPlaces = 2, Maximum = 999_999_999, ThousandsSeparator = true
            };
            pnl.Controls.Add(_numPDVTab5);
            var lblUkupno = new Label
            {
                Text = "Ukupno (s PDV): 0,00 KM", Location = new Point(365, y + 4), AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkGreen
            };
            pnl.Controls.Add(lblUkupno);
            // A base change recomputes VAT and then the total. When VAT changes as a result, its
            // own handler below also refreshes the total.
            _numIznosBezPDVTab5.ValueChanged += (s, e) =>
            {
                IzracunajPDVNaTab5();
                lblUkupno.Text = $"Ukupno (s PDV): {_numIznosBezPDVTab5.Value + _numPDVTab5.Value:N2} KM";
            };
            _numPDVTab5.ValueChanged += (s, e) =>
                lblUkupno.Text = $"Ukupno (s PDV): {_numIznosBezPDVTab5.Value + _numPDVTab5.Value:N2} KM";
            y += 45;

            // Separator
            pnl.Controls.Add(new Panel { Location = new Point(10, y), Size = new Size(720, 1), BackColor = Color.FromArgb(200, 210, 230) });
            y += 12;

            // Konto dobavljača
            pnl.Controls.Add(Lbl("Konto dobavljača:", 10, y));
            // The local and the field point to the same box. The picker and the pull-from-supplier
            // lambdas use the local.
            var txtKontoDob = new TextBox { Location = new Point(195, y), Width = 100 };
            _txtKontoDobTab5 = txtKontoDob;
            pnl.Controls.Add(txtKontoDob);
            var btnKontoDob = Btn("...", 300, y, 30, Color.FromArgb(52, 152, 219), (s, e) =>
                OdaberiKonto(txtKontoDob, "Konto dobavljača"));
            pnl.Controls.Add(btnKontoDob);
            var btnKontoDobPovuci = new Button
            {
                Text = "↑ Preuzmi iz Dobavljača", Location = new Point(340, y - 2), Size = new Size(175, 26),
                BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f)
            };
            btnKontoDobPovuci.FlatAppearance.BorderSize = 0;
            // Reads the supplier account again from Komitenti using the Tab 1 code. The box
            // changes only when that account is non-empty, and any error is ignored.
            btnKontoDobPovuci.Click += (s, e) =>
            {
                try
                {
                    string sifra = txtDobavljacSifra?.Text?.Trim();
                    if (!string.IsNullOrEmpty(sifra))
                    {
                        var red = new Database.KomitentiDAL().DobaviDobavljacaPoSifri(sifra);
                        if (red != null)
                        {
                            string kontoDobavljaca = red["KontoDobavljaca"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(kontoDobavljaca)) txtKontoDob.Text = kontoDobavljaca;
                        }
                    }
                }
                catch { }
            };
            pnl.Controls.Add(btnKontoDobPovuci);
            y += 35;

            // Konto PDV ulaznog
            pnl.Controls.Add(Lbl("Konto PDV ulaznog:", 10, y));
            // The VAT account is checked for existence only at posting time, through
            // GlavnaKnjigaDAL.KontoPostoji.
            _txtKontoPDVUlazniTab5 = new TextBox { Location = new Point(195, y), Width = 100 };
            pnl.Controls.Add(_txtKontoPDVUlazniTab5);
            var btnKontoPDV = Btn("...", 300, y, 30, Color.FromArgb(52, 152, 219), (s, e) =>
                OdaberiKonto(_txtKontoPDVUlazniTab5, "Konto PDV ulaznog"));
            pnl.Controls.Add(btnKontoPDV);
            y += 35;

            // Status i dugme
            _lblGKStatus = new Label
            {
                Text = "", Location = new Point(10, y), AutoSize = true,
                ForeColor = Color.DarkGreen, Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // Starts empty and is written by BtnKnjiziGK_Click after a posting or a failure.
            pnl.Controls.Add(_lblGKStatus);
            y += 30;

            var btnKnjiziGK = new Button
            {
                Text = "📒  Proknjiži nabavku u GK",
                Location = new Point(10, y), Size = new Size(220, 34),
                BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnKnjiziGK.FlatAppearance.BorderSize = 0;
            // Posting uses the values on this tab plus the Tab 1 and Tab 3 fields read inside the
            // handler.
            btnKnjiziGK.Click += BtnKnjiziGK_Click;
            pnl.Controls.Add(btnKnjiziGK);
            var btnUlazni = new Button { Text = "🖨️  Ulazni dokument", Location = new Point(238, y), Size = new Size(170, 34), BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            btnUlazni.FlatAppearance.BorderSize = 0;
            // Opens the input document with a snapshot of the current values, saved or not, and
            // does not require a saved asset. The present value is computed here as purchase −
            // allowance.
            btnUlazni.Click += (s, e) => new UlazniDokumentForm { InvBroj = txtInvBroj.Text.Trim(), NazivOS = txtNaziv.Text.Trim(), OpisOS = txtOpis.Text.Trim(), DatNabavke = dtpNabavke.Value, DatAktivacije = dtpAktivacije.Value, LokacijaOS = txtLokacija.Text.Trim(), OdgovornoLice = txtOdgovornoLice.Text.Trim(), GrupaOS = cmbGrupa.Text, KategorijaOS = cmbKategorija.Text, StatusOS = cmbStatus.Text, NacinNabavkeOS = cmbNacinNabavke.Text, KontoNabavkeOS = txtKontoNabavke.Text.Trim(), KontoAmortizacijeOS = txtKontoAmortizacije.Text.Trim(), KontoIspravkeOS = txtKontoIspravke.Text.Trim(), DobavljacSifra = txtDobavljacSifra.Text.Trim(), DobavljacNaziv = txtDobavljacNaziv.Text.Trim(), DobavljacPDVBroj = txtDobavljacPDV.Text.Trim(), BrojRacuna = _txtBrojRacunaTab5.Text.Trim(), DatumRacuna = _dtpRacunTab5.Value, NapomenaOS = txtNapomena.Text.Trim(), NabavnaVr = numNabavna.Value, IspravkaVr = numIspravka.Value, SadasnjaVr = numNabavna.Value - numIspravka.Value, StopaAmortizacije = numStopa.Value, VijekTrajanjaGod = (int)numVijek.Value }.ShowDialog(this);
            pnl.Controls.Add(btnUlazni);

            // Sinkronizuj broj računa Tab1 → Tab5
            if (txtBrojRacuna != null)
            {
                // Tab 1 → Tab 5 invoice number sync. It is guarded because Tab 1 creates the
                // source box.
                txtBrojRacuna.TextChanged += (s, e) => _txtBrojRacunaTab5.Text = txtBrojRacuna.Text;
            }

            // Sinkronizuj nabavnu vrijednost Tab2 → Tab5
            if (numNabavna != null)
            {
                // Tab 2 → Tab 5: copies the purchase value into the base and recomputes VAT. When
                // the base already equals the new value, no change event fires, and this explicit
                // call still keeps VAT current.
                numNabavna.ValueChanged += (s, e) =>
                {
                    _numIznosBezPDVTab5.Value = numNabavna.Value;
                    IzracunajPDVNaTab5();
                };
            }

            // Početni izračun PDV
            IzracunajPDVNaTab5();
            // Sets the initial VAT and total, since no change event has fired yet. A base of 0 at
            // 17% shows 0.00.
            lblUkupno.Text = $"Ukupno (s PDV): {_numIznosBezPDVTab5.Value + _numPDVTab5.Value:N2} KM";

            tab.Controls.Add(pnl);
        }

        // Pronađi lokacija ID prema nazivu (za FK)
        private int? DobaviLokacijaID(string naziv)
        {
            // A blank name gives null, so the asset stores no location ID.
            if (string.IsNullOrWhiteSpace(naziv)) return null;
            try
            {
                // Exact match on the right-trimmed name, and the first matching row wins.
                var dt = OsnovnaSredstva.Database.DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT ID FROM OS_Lokacije WHERE RTRIM(Naziv)=@n",
                    new System.Data.SqlClient.SqlParameter("@n", naziv.Trim()));
                if (dt.Rows.Count > 0) return Convert.ToInt32(dt.Rows[0]["ID"]);
                // An unknown name is inserted into OS_Lokacije and then read back with the same
                // query to get its new ID.
                OsnovnaSredstva.Database.DatabaseManager.Instance.IzvrsiNaredbu(
                    "INSERT INTO OS_Lokacije(Naziv) VALUES(@n)",
                    new System.Data.SqlClient.SqlParameter("@n", naziv.Trim()));
                dt = OsnovnaSredstva.Database.DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT ID FROM OS_Lokacije WHERE RTRIM(Naziv)=@n",
                    new System.Data.SqlClient.SqlParameter("@n", naziv.Trim()));
                // Any database error yields null instead of stopping the save.
                return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["ID"]) : (int?)null;
            }
            catch { return null; }
        }
    }
}
