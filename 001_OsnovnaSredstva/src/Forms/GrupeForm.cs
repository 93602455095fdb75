/*
 * Maintains fixed-asset groups in the GrupeOS table and their categories in KategorijeOS through a
 * window with three parts: a groups grid on top, a categories grid below it and an edit panel on
 * the right. Selecting a group row reloads the categories grid for that group's ID. The edit panel
 * either inserts a new group or updates the one whose ID is held in _editGrupaID, which is 0
 * whenever the panel is cleared. The panel links the default rate and the useful life, so changing
 * one recomputes the other, and its three account fields can be filled from a filtered picker over
 * accounts in Konta marked ZaKontiranje=1. A group cannot be deleted while any row in
 * OsnovnaSredstva still references it; otherwise its categories are deleted first and then the
 * group itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
using OsnovnaSredstva.Models;

namespace OsnovnaSredstva.Forms
{
    /// <summary>
    /// Groups and categories are read through OsnovnaSredstvaDAL. The account list, the usage count
    /// and every INSERT, UPDATE and DELETE go straight through the shared DatabaseManager as
    /// parameterised SQL.
    /// </summary>
    public class GrupeForm : Form
    {
        /// <summary>
        /// Shared DatabaseManager instance used for direct SQL: the account list, the usage count
        /// before a group delete, and all writes.
        /// </summary>
        readonly DatabaseManager        _db  = DatabaseManager.Instance;
        /// <summary>
        /// Used here only to read the list of groups and the categories of one group.
        /// </summary>
        readonly OsnovnaSredstvaDAL     _dal = new OsnovnaSredstvaDAL();

        /// <summary>
        /// Both grids come from KreirajGrid, so they are read-only with one full row selected at a
        /// time, and the code below relies on that when it reads SelectedRows[0].
        /// </summary>
        DataGridView _gridGrupe, _gridKat;
        Panel        _pnlEdit;
        TextBox      txtSifra, txtNaziv, txtOpis;
        NumericUpDown numStopa, numVijek;
        /// <summary>
        /// UrediGrupu also raises this flag while it loads a saved pair, so neither loaded value is
        /// recomputed from the other.
        /// </summary>
        bool _vezaStopaVijek; // stopa i vijek se preračunavaju jedno iz drugog samo jednom, bez povratnog kruga
        TextBox txtKontoNab, txtKontoAmo, txtKontoIsp;
        Button  btnOdaberiNab, btnOdaberiAmo, btnOdaberiIsp;
        Label   lblNaslovEdit;
        /// <summary>
        /// 0 means the panel describes a new group and Spremi will INSERT; a positive value is the
        /// ID of the group being edited, and Spremi will UPDATE that row. OcistiEditPanel resets it
        /// to 0.
        /// </summary>
        int     _editGrupaID = 0;

        /// <summary>
        /// Builds the layout, wires the handlers and loads the groups. IzgradiEditPanel must run
        /// before the handlers are attached, because it creates the edit controls that the handlers
        /// and OcistiEditPanel write to.
        /// </summary>
        public GrupeForm()
        {
            Text            = "📂  Grupe i kategorije OS";
            Size            = new Size(1150, 680);
            StartPosition   = FormStartPosition.CenterParent;
            Font            = new Font("Segoe UI", 9);
            MinimumSize     = new Size(900, 500);

            var pnlTop = new Panel { Dock=DockStyle.Top, Height=50,
                BackColor=Color.FromArgb(30,64,115) };
            new Label
            {
                Text="  📂  Grupe i kategorije OS",
                ForeColor=Color.White, Dock=DockStyle.Fill,
                Font=new Font("Segoe UI",13,FontStyle.Bold),
                TextAlign=ContentAlignment.MiddleLeft,
            }.Also(l => pnlTop.Controls.Add(l));

            // The 370-pixel width leaves room for content laid out up to 330 pixels wide plus 12
            // pixels of padding on each side.
            _pnlEdit = new Panel
            {
                Dock      = DockStyle.Right, Width = 370,
                BackColor = Color.White,
                Padding   = new Padding(12),
                BorderStyle = BorderStyle.FixedSingle,
            };
            IzgradiEditPanel();

            var pnlCenter = new Panel { Dock = DockStyle.Fill };
            // Fixed 280-pixel strip for the groups; the categories part below it takes whatever
            // height remains.
            var pnlLG = new Panel { Dock = DockStyle.Top, Height = 280 };

            var pnlLGHdr = new Panel
            {
                Dock=DockStyle.Top, Height=38,
                BackColor=Color.FromArgb(240,243,248),
                Padding=new Padding(5,5,5,0),
            };
            var lkG = new Label { Text="Grupe OS:", Location=new Point(5,10),
                AutoSize=true, Font=new Font("Segoe UI",9,FontStyle.Bold) };
            // Header buttons are placed at absolute x positions (80, 165, 250) beside the label,
            // each 80 pixels wide with a 5-pixel gap.
            var btnNG = DBtn("➕ Nova",    Color.FromArgb(39,174,96),   80, 5, 80);
            var btnG  = DBtn("✏️ Uredi",   Color.FromArgb(52,152,219),  165,5, 80);
            var btnBG = DBtn("🗑️ Briši",   Color.FromArgb(231,76,60),   250,5, 80);
            pnlLGHdr.Controls.AddRange(new Control[] { lkG, btnNG, btnG, btnBG });

            _gridGrupe = KreirajGrid();
            _gridGrupe.Dock = DockStyle.Fill;
            // The grid is added before its header panel. WinForms docks the later-added control
            // first, so the header claims the top 38 pixels and the Fill grid takes the rest.
            pnlLG.Controls.Add(_gridGrupe);
            pnlLG.Controls.Add(pnlLGHdr);

            var pnlLKHdr = new Panel
            {
                Dock=DockStyle.Top, Height=38,
                BackColor=Color.FromArgb(240,243,248),
                Padding=new Padding(5,5,5,0),
            };
            var lkK = new Label { Text="Kategorije odabrane grupe:",
                Location=new Point(5,10), AutoSize=true,
                Font=new Font("Segoe UI",9,FontStyle.Bold) };
            var btnNK = DBtn("➕ Nova kat.", Color.FromArgb(39,174,96),  175,5, 95);
            var btnBK = DBtn("🗑️ Briši kat.", Color.FromArgb(231,76,60), 275,5, 95);
            pnlLKHdr.Controls.AddRange(new Control[] { lkK, btnNK, btnBK });

            _gridKat = KreirajGrid();
            _gridKat.Dock = DockStyle.Fill;
            var pnlLK = new Panel { Dock=DockStyle.Fill };
            pnlLK.Controls.Add(_gridKat);
            pnlLK.Controls.Add(pnlLKHdr);

            // Same ordering rule: the Fill categories part is added before the fixed Top groups
            // strip.
            pnlCenter.Controls.Add(pnlLK);
            pnlCenter.Controls.Add(pnlLG);

            // pnlCenter comes first in the collection, so it fills whatever space the top banner
            // and the right edit panel leave.
            Controls.AddRange(new Control[]{ pnlCenter, _pnlEdit, pnlTop });

            // Handleri
            _gridGrupe.SelectionChanged   += (s,e) => UcitajKategorije();
            // A RowIndex below 0 is the column header, so double-clicking a header does not start
            // an edit.
            _gridGrupe.CellDoubleClick    += (s,e) => { if (e.RowIndex>=0) UrediGrupu(); };
            btnNG.Click                   += (s,e) => NovaGrupa();
            btnG.Click                    += (s,e) => UrediGrupu();
            btnBG.Click                   += (s,e) => BrisiGrupu();
            btnNK.Click                   += (s,e) => NovaKategorija();
            btnBK.Click                   += (s,e) => BrisiKategoriju();

            // Loads the groups once at construction; later reloads happen after each save or
            // delete.
            UcitajGrupe();
            HelpService.Attach(this, "sifarnici.html");
        }

        /// <summary>
        /// Lays out the edit panel top to bottom using a running y offset, which grows by each
        /// row's height after that row is placed (32 for a field, more before section breaks). It
        /// ends with OcistiEditPanel, which needs every edit control to exist already.
        /// </summary>
        void IzgradiEditPanel()
        {
            // Clearing first means a repeated call rebuilds the panel instead of stacking a second
            // set of controls.
            _pnlEdit.Controls.Clear();
            int y = 5;

            lblNaslovEdit = new Label
            {
                Text="Odaberite grupu za uređivanje",
                Location=new Point(0,y), AutoSize=true,
                Font=new Font("Segoe UI",10,FontStyle.Bold),
                ForeColor=Color.FromArgb(30,64,115),
            };
            _pnlEdit.Controls.Add(lblNaslovEdit); y+=35;

            _pnlEdit.Controls.Add(L("Šifra:",0,y));
            txtSifra=TB(90,y,80); _pnlEdit.Controls.Add(txtSifra);
            _pnlEdit.Controls.Add(new Label { Text="(npr. 021, 022...)",
                Location=new Point(178,y+3), AutoSize=true,
                ForeColor=Color.Gray, Font=new Font("Segoe UI",8) });
            y+=32;

            _pnlEdit.Controls.Add(L("Naziv:",0,y));
            txtNaziv=TB(90,y,240); _pnlEdit.Controls.Add(txtNaziv); y+=32;

            _pnlEdit.Controls.Add(L("Opis:",0,y));
            txtOpis=TB(90,y,240); _pnlEdit.Controls.Add(txtOpis); y+=32;

            _pnlEdit.Controls.Add(L("Def. stopa %:",0,y));
            numStopa=new NumericUpDown { Location=new Point(90,y),
                Width=85, DecimalPlaces=2, Maximum=100 };
            // Rate to life: life = 100 / rate, rounded to a whole number. For example, 20 gives 5
            // and 3 gives 33.33, which rounds to 33. Math.Round on a decimal rounds halves to
            // even, so 40 gives 2.5 and then 2. A rate of 0 leaves the life untouched, which
            // avoids dividing by zero.
            numStopa.ValueChanged += (s,e) => {
                if (numStopa.Value>0 && !_vezaStopaVijek)
                { _vezaStopaVijek=true; numVijek.Value = Math.Round(100m / numStopa.Value); _vezaStopaVijek=false; }
            };
            _pnlEdit.Controls.Add(numStopa);

            _pnlEdit.Controls.Add(L("Vijek (god):",185,y));
            // Whole years only (no decimal places), from 0 to 500.
            numVijek=new NumericUpDown { Location=new Point(265,y),
                Width=65, Maximum=500 };
            // Life to rate: rate = 100 / life, rounded to two decimals; for example, 8 years gives
            // 12.5 and 3 gives 33.33. The flag stops numStopa's handler from recomputing the life
            // back. Without it, 150 years would give 0.67 %, and 100 / 0.67 would then turn the
            // life into 149.
            numVijek.ValueChanged += (s,e) => {
                if (numVijek.Value>0 && !_vezaStopaVijek)
                { _vezaStopaVijek=true; numStopa.Value = Math.Round(100m / numVijek.Value,2); _vezaStopaVijek=false; }
            };
            _pnlEdit.Controls.Add(numVijek);
            y+=40;

            // A panel one pixel high, used as a horizontal divider line.
            var sep = new Panel { Location=new Point(0,y), Size=new Size(330,1),
                BackColor=Color.FromArgb(200,210,230) };
            _pnlEdit.Controls.Add(sep);
            _pnlEdit.Controls.Add(new Label { Text="Kontni plan:",
                Location=new Point(0,y+5), AutoSize=true,
                Font=new Font("Segoe UI",9,FontStyle.Bold),
                ForeColor=Color.FromArgb(30,64,115) });
            y+=28;

            // ── KONTO NABAVKE ─────────────────────────────────────────
            _pnlEdit.Controls.Add(L("Konto nabavke:",0,y));
            // Account fields accept typed text; the "..." button beside each one only opens a
            // picker that writes into the same box.
            txtKontoNab=TB(110,y,85);
            _pnlEdit.Controls.Add(txtKontoNab);
            btnOdaberiNab=BtnKonto("...",200,y);
            // The second argument only appears in the picker window's title.
            btnOdaberiNab.Click += (s,e) => OdaberiKonto(txtKontoNab, "nabavke OS");
            _pnlEdit.Controls.Add(btnOdaberiNab);
            _pnlEdit.Controls.Add(new Label
            { Text="(npr. 021, 022)", Location=new Point(230,y+3),
              AutoSize=true, ForeColor=Color.Gray,
              Font=new Font("Segoe UI",8) });
            y+=32;

            // ── KONTO AMORTIZACIJE ────────────────────────────────────
            _pnlEdit.Controls.Add(L("Konto amortizacije:",0,y));
            txtKontoAmo=TB(130,y,85);
            _pnlEdit.Controls.Add(txtKontoAmo);
            btnOdaberiAmo=BtnKonto("...",220,y);
            btnOdaberiAmo.Click += (s,e) => OdaberiKonto(txtKontoAmo, "troška amortizacije");
            _pnlEdit.Controls.Add(btnOdaberiAmo);
            _pnlEdit.Controls.Add(new Label
            { Text="(npr. 540, 541)", Location=new Point(250,y+3),
              AutoSize=true, ForeColor=Color.Gray,
              Font=new Font("Segoe UI",8) });
            y+=32;

            // ── KONTO ISPRAVKE ────────────────────────────────────────
            _pnlEdit.Controls.Add(L("Konto ispravke:",0,y));
            txtKontoIsp=TB(110,y,85);
            _pnlEdit.Controls.Add(txtKontoIsp);
            btnOdaberiIsp=BtnKonto("...",200,y);
            btnOdaberiIsp.Click += (s,e) => OdaberiKonto(txtKontoIsp, "ispravke vrijednosti");
            _pnlEdit.Controls.Add(btnOdaberiIsp);
            _pnlEdit.Controls.Add(new Label
            { Text="(npr. 0291, 0292)", Location=new Point(230,y+3),
              AutoSize=true, ForeColor=Color.Gray,
              Font=new Font("Segoe UI",8) });
            y+=45;

            var btnSpremi = new Button
            {
                Text="💾  Spremi grupu", Location=new Point(0,y),
                Size=new Size(150,32), BackColor=Color.FromArgb(39,174,96),
                ForeColor=Color.White, FlatStyle=FlatStyle.Flat,
                Font=new Font("Segoe UI",9,FontStyle.Bold),
            };
            btnSpremi.FlatAppearance.BorderSize=0;
            btnSpremi.Click+=BtnSpremi_Click;
            _pnlEdit.Controls.Add(btnSpremi);

            var btnOdustani = new Button
            {
                Text="✖  Odustani", Location=new Point(158,y),
                Size=new Size(110,32), BackColor=Color.FromArgb(150,150,150),
                ForeColor=Color.White, FlatStyle=FlatStyle.Flat,
            };
            btnOdustani.FlatAppearance.BorderSize=0;
            btnOdustani.Click+=(s,e) => OcistiEditPanel();
            _pnlEdit.Controls.Add(btnOdustani);
            y+=48;

            // ── Referentna šema konta ──────────────────────────────────
            var pnlRefKontni = new Panel
            {
                Location = new Point(0,y), Size = new Size(330,140),
                BackColor = Color.FromArgb(255,253,235),
                BorderStyle = BorderStyle.FixedSingle,
            };
            // Static reference text; nothing in the form reads it or checks typed accounts against
            // it.
            new Label {
                Text = "📌 Standardni kontni plan (BiH):\n\n" +
                       "020 → Zemljišta (bez amo.)\n" +
                       "021 → Građevinski  | 540 | 0291\n" +
                       "022 → Oprema       | 541 | 0292\n" +
                       "023 → Računarska   | 541 | 0292\n" +
                       "024 → Transportna  | 542 | 0293\n" +
                       "025 → Namještaj    | 543 | 0294\n" +
                       "013 → Nematerijalna| 544 | 0139",
                Location = new Point(8,8), AutoSize = true,
                Font = new Font("Courier New",7.5f)
            }.Also(l=>pnlRefKontni.Controls.Add(l));
            _pnlEdit.Controls.Add(pnlRefKontni);

            // Leaves the freshly built panel in its empty, new-group state, with _editGrupaID at
            // 0.
            OcistiEditPanel();
        }

        // ── Odabir konta iz kontnog plana ─────────────────────────────
        void OdaberiKonto(TextBox target, string opisKonta)
        {
            // Shows a modal picker over the postable accounts and, when the user confirms, writes
            // the chosen code into target. Cancelling or closing the window leaves target as it
            // was. Any exception, including a failed query, is reported in a message box, and if
            // the query fails no window opens.
            try
            {
                // RTRIM drops trailing pad spaces from the code. ISNULL turns a missing
                // description into an empty string, so the filter below can match on opis without
                // special handling for nulls.
                var dt = _db.IzvrsiUpit(
                    "SELECT RTRIM(konto) AS konto, ISNULL(opis,'') AS opis " +
                    "FROM Konta WHERE ZaKontiranje=1 ORDER BY konto");

                var frm = new Form
                {
                    Text          = $"Odabir konta — {opisKonta}",
                    Size          = new Size(500, 420),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox   = false,
                    Font          = new Font("Segoe UI", 9),
                };

                var txtFilter = new TextBox
                {
                    Dock            = DockStyle.Top,
                    PlaceholderText = "Pretraži (konto ili naziv)...",
                };

                var grid = new DataGridView
                {
                    Dock                = DockStyle.Fill,
                    ReadOnly            = true,
                    SelectionMode       = DataGridViewSelectionMode.FullRowSelect,
                    AllowUserToAddRows  = false,
                    BackgroundColor     = Color.White,
                    BorderStyle         = BorderStyle.None,
                    RowHeadersVisible   = false,
                    ColumnHeadersHeight = 30,
                    RowTemplate         = { Height = 24 },
                    ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                    {
                        BackColor = Color.FromArgb(30,64,115),
                        ForeColor = Color.White,
                        Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                    },
                };
                // Cancels per-cell display errors instead of letting the grid show its default
                // error dialog.
                grid.DataError += (s,e) => e.Cancel = true;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

                // Binding through a DataView lets the filter box narrow the rows in place, without
                // querying the database again.
                var dtView = new DataView(dt);
                grid.DataSource = dtView;

                // The widths are set only when both the code and description columns are present.
                if (grid.Columns.Count >= 2)
                {
                    grid.Columns[0].Width = 100;
                    grid.Columns[1].Width = 500;
                }

                // Each keystroke rebuilds RowFilter from the trimmed, escaped text, and an empty
                // box clears the filter so all accounts show. For example, typing 02 gives konto
                // LIKE '%02%' OR opis LIKE '%02%', a substring match on either column.
                txtFilter.TextChanged += (s,e) =>
                {
                    var f = EscapeFilter(txtFilter.Text.Trim());
                    dtView.RowFilter = string.IsNullOrEmpty(f) ? "" :
                        $"konto LIKE '%{f}%' OR opis LIKE '%{f}%'";
                };

                // Donji panel
                var pnlBtn = new Panel
                {
                    Dock = DockStyle.Bottom, Height = 42,
                    BackColor = Color.FromArgb(245,247,250),
                };

                var btnOK = new Button
                {
                    Text = "✅  Odaberi", Location = new Point(290,7),
                    Size = new Size(100,28),
                    BackColor = Color.FromArgb(39,174,96), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                };
                btnOK.FlatAppearance.BorderSize = 0;

                var btnCancel = new Button
                {
                    Text = "❌  Odustani", Location = new Point(395,7),
                    Size = new Size(95,28),
                    BackColor = Color.FromArgb(200,200,200), ForeColor = Color.Black,
                    FlatStyle = FlatStyle.Flat,
                };
                btnCancel.FlatAppearance.BorderSize = 0;

                btnOK.Click += (s,e) =>
                {
                    // Without a selected row the click does nothing and the dialog stays open.
                    if (grid.SelectedRows.Count == 0) return;
                    // Reads the konto cell by column name, so the code is taken regardless of
                    // column order; a null value becomes an empty string.
                    target.Text = grid.SelectedRows[0].Cells["konto"].Value?.ToString()?.Trim() ?? "";
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };
                btnCancel.Click += (s,e) => { frm.DialogResult = DialogResult.Cancel; frm.Close(); };
                // Double-clicking a row works the same as pressing Odaberi.
                grid.DoubleClick += (s,e) => btnOK.PerformClick();

                pnlBtn.Controls.AddRange(new Control[]{ btnOK, btnCancel });
                // The grid is added first so it fills the space left between the bottom button
                // panel and the top filter box.
                frm.Controls.AddRange(new Control[]{ grid, pnlBtn, txtFilter });
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška učitavanja konta:\n" + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Escapes text for use inside a single-quoted LIKE pattern in a DataView RowFilter. A
        /// quote is doubled, and each of [ ] * % is wrapped in brackets so it matches literally
        /// instead of acting as a wildcard. For example, a'b becomes a''b and 5% becomes 5[%]; all
        /// other characters pass through unchanged.
        /// </summary>
        static string EscapeFilter(string v)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in v)
            {
                if (ch == '\'') sb.Append("''");
                else if (ch == '[' || ch == ']' || ch == '*' || ch == '%') sb.Append('[').Append(ch).Append(']');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        void UcitajGrupe()
        {
            try
            {
                _gridGrupe.DataSource = null;
                _gridGrupe.Columns.Clear();
                var dt = _dal.DobaviGrupe();
                _gridGrupe.DataSource = dt;
                PostaviKoloneGrupe();
            }
            catch(Exception ex)
            { MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }

        void PostaviKoloneGrupe()
        {
            if (_gridGrupe.Columns.Count == 0) return;
            // KRITIČNO: Sakrijemo SVE auto-generirane kolone
            foreach (DataGridViewColumn c in _gridGrupe.Columns) c.Visible = false;
            SC(_gridGrupe,"Sifra",        "Šifra",    55);
            SC(_gridGrupe,"Naziv",        "Naziv",   170);
            SC(_gridGrupe,"DefaultStopa", "Stopa %",  70, right:true);
            SC(_gridGrupe,"DefaultVijek", "Vijek",    50);
            SC(_gridGrupe,"KontoNabavke", "K-Nabavke",80);
            SC(_gridGrupe,"KontoAmortizacije","K-Amort.",75);
            SC(_gridGrupe,"KontoIspravke","K-Isp.",   65);
        }

        /// <summary>
        /// Reloads the categories for the group selected in the top grid, reading the group's ID
        /// from its bound row. With no selection, for example while the groups grid is unbound
        /// during a reload, the categories grid is simply cleared. Any exception is swallowed
        /// without a message.
        /// </summary>
        void UcitajKategorije()
        {
            if (_gridGrupe.SelectedRows.Count==0) { _gridKat.DataSource=null; return; }
            try
            {
                // Rows bound from a DataTable are exposed as DataRowView items, so the underlying
                // DataRow is reached through Row.
                var rowG = ((DataRowView)_gridGrupe.SelectedRows[0].DataBoundItem).Row;
                int gid = Convert.ToInt32(rowG["ID"]);
                var dt  = _dal.DobaviKategorije(gid);
                _gridKat.DataSource = null;
                _gridKat.Columns.Clear();
                _gridKat.DataSource = dt;
                // Same hide-all-then-show pattern as the groups grid; only the name and the
                // default rate are visible.
                if (_gridKat.Columns.Count > 0)
                {
                    foreach (DataGridViewColumn c in _gridKat.Columns)
                        c.Visible = false;
                    SC(_gridKat, "Naziv",       "Kategorija", 200);
                    SC(_gridKat, "DefaultStopa","Stopa %",     70, right:true);
                }
            }
            catch{}
        }

        /// <summary>
        /// Resets the panel so the next save inserts. The title set afterwards replaces the generic
        /// one written by OcistiEditPanel.
        /// </summary>
        void NovaGrupa()
        {
            _editGrupaID=0; OcistiEditPanel();
            lblNaslovEdit.Text="➕  Nova grupa OS";
            txtSifra.Focus();
        }

        /// <summary>
        /// Copies the selected group into the edit panel and records its ID, so the next save
        /// updates that row. With no selection it only warns.
        /// </summary>
        void UrediGrupu()
        {
            if (_gridGrupe.SelectedRows.Count==0) { Upoz("Odaberite grupu!"); return; }
            var row=((DataRowView)_gridGrupe.SelectedRows[0].DataBoundItem).Row;
            _editGrupaID=Convert.ToInt32(row["ID"]);
            lblNaslovEdit.Text=$"✏️  Uređivanje: {row["Sifra"]} — {row["Naziv"]}";
            txtSifra.Text=row["Sifra"].ToString();
            txtNaziv.Text=row["Naziv"].ToString();
            // A DBNull description turns into an empty string through ToString, so the field is
            // just cleared.
            txtOpis.Text =row["Opis"]?.ToString()??"";
            // The flag stays raised while both spinners are loaded, so the stored rate and life
            // are kept exactly as saved. For example, a stored 12 % with 10 years stays 12 and 10
            // instead of the life becoming 8.
            _vezaStopaVijek=true;
            // If a value does not parse, for example an empty string from DBNull, the spinner
            // keeps whatever it showed before.
            if(decimal.TryParse(row["DefaultStopa"].ToString(),out decimal s))
                numStopa.Value=s;
            if(int.TryParse(row["DefaultVijek"].ToString(),out int v))
                numVijek.Value=v;
            _vezaStopaVijek=false;
            // Trimmed like the codes from the picker, so each box holds the bare code; a null
            // becomes an empty string.
            txtKontoNab.Text=row["KontoNabavke"]?.ToString()?.Trim()??"";
            txtKontoAmo.Text=row["KontoAmortizacije"]?.ToString()?.Trim()??"";
            txtKontoIsp.Text=row["KontoIspravke"]?.ToString()?.Trim()??"";
        }

        /// <summary>
        /// Requires a code and a name, then updates the group in _editGrupaID or inserts a new one
        /// with the same eight values. Text is trimmed, and empty account boxes are saved as empty
        /// strings. On success the groups are reloaded and the panel is cleared. If the database
        /// call fails, the panel keeps its contents so the user can try again.
        /// </summary>
        void BtnSpremi_Click(object sender, EventArgs e)
        {
            if(string.IsNullOrWhiteSpace(txtSifra.Text)) { Upoz("Unesite šifru grupe!"); return; }
            if(string.IsNullOrWhiteSpace(txtNaziv.Text)) { Upoz("Unesite naziv grupe!"); return; }

            try
            {
                if(_editGrupaID>0)
                {
                    _db.IzvrsiNaredbu(
                        "UPDATE GrupeOS SET Sifra=@s, Naziv=@n, Opis=@o,\n" +
                        "                        DefaultStopa=@st, DefaultVijek=@v,\n" +
                        "                        KontoNabavke=@kn, KontoAmortizacije=@ka, KontoIspravke=@ki\n" +
                        "                        WHERE ID=@id",
                        new SqlParameter("@s",  txtSifra.Text.Trim()),
                        new SqlParameter("@n",  txtNaziv.Text.Trim()),
                        new SqlParameter("@o",  txtOpis.Text.Trim()),
                        new SqlParameter("@st", numStopa.Value),
                        new SqlParameter("@v",  (int)numVijek.Value),
                        new SqlParameter("@kn", txtKontoNab.Text.Trim()),
                        new SqlParameter("@ka", txtKontoAmo.Text.Trim()),
                        new SqlParameter("@ki", txtKontoIsp.Text.Trim()),
                        new SqlParameter("@id", _editGrupaID));
                    MessageBox.Show("✅ Grupa ažurirana!","OK",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    _db.IzvrsiNaredbu(
                        "INSERT INTO GrupeOS\n" +
                        "                        (Sifra, Naziv, Opis, DefaultStopa, DefaultVijek,\n" +
                        "                         KontoNabavke, KontoAmortizacije, KontoIspravke)\n" +
                        "                        VALUES (@s,@n,@o,@st,@v,@kn,@ka,@ki)",
                        new SqlParameter("@s",  txtSifra.Text.Trim()),
                        new SqlParameter("@n",  txtNaziv.Text.Trim()),
                        new SqlParameter("@o",  txtOpis.Text.Trim()),
                        new SqlParameter("@st", numStopa.Value),
                        new SqlParameter("@v",  (int)numVijek.Value),
                        new SqlParameter("@kn", txtKontoNab.Text.Trim()),
                        new SqlParameter("@ka", txtKontoAmo.Text.Trim()),
                        new SqlParameter("@ki", txtKontoIsp.Text.Trim()));
                    MessageBox.Show("✅ Grupa dodana!","OK",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Clearing resets _editGrupaID to 0 and empties the fields, so a second click on
                // Spremi stops at validation instead of repeating the write.
                UcitajGrupe(); OcistiEditPanel();
            }
            catch(Exception ex)
            {
                MessageBox.Show("Greška:\n"+ex.Message,"Greška",
                    MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected group only when no fixed asset references it, and only after the
        /// user confirms. With no selection it does nothing.
        /// </summary>
        void BrisiGrupu()
        {
            if(_gridGrupe.SelectedRows.Count==0) return;
            var row=((DataRowView)_gridGrupe.SelectedRows[0].DataBoundItem).Row;
            int id=Convert.ToInt32(row["ID"]);
            // COUNT(*) returns exactly one row, so Rows[0][0] always exists.
            var cnt=_db.IzvrsiUpit("SELECT COUNT(*) FROM OsnovnaSredstva WHERE GrupaID=@id",
                new SqlParameter("@id",id));
            if(Convert.ToInt32(cnt.Rows[0][0])>0)
            {
                MessageBox.Show("Nije moguće obrisati grupu koja ima osnovnih sredstava!\n" +
                    "Premijetite OS u drugu grupu.",
                    "Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            if(MessageBox.Show($"Obrisati grupu '{row["Sifra"]} — {row["Naziv"]}'?",
                "Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
            {
                try
                {
                    // Categories are deleted first, as a separate command, so no category is left
                    // pointing at a removed group.
                    _db.IzvrsiNaredbu("DELETE FROM KategorijeOS WHERE GrupaID=@id",new SqlParameter("@id",id));
                    _db.IzvrsiNaredbu("DELETE FROM GrupeOS WHERE ID=@id",new SqlParameter("@id",id));
                    UcitajGrupe(); OcistiEditPanel();
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Opens a small modal dialog that adds a category under the selected group. The group's ID
        /// and name are captured before the dialog opens, and the category's default rate is
        /// entered separately from the group's.
        /// </summary>
        void NovaKategorija()
        {
            if(_gridGrupe.SelectedRows.Count==0)
            {
                MessageBox.Show("Odaberite grupu za kategoriju!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            var rowG=((DataRowView)_gridGrupe.SelectedRows[0].DataBoundItem).Row;
            int grupaID=Convert.ToInt32(rowG["ID"]);
            string grupaNaziv=rowG["Naziv"].ToString();

            var frm=new Form { Text="Nova kategorija — "+grupaNaziv,
                Size=new Size(380,200), StartPosition=FormStartPosition.CenterParent,
                FormBorderStyle=FormBorderStyle.FixedDialog,
                MaximizeBox=false, Font=new Font("Segoe UI",9) };

            var txtNazivKat=new TextBox { Location=new Point(120,25), Width=220 };
            var numStopaKat=new NumericUpDown { Location=new Point(120,60),
                Width=100, DecimalPlaces=2, Maximum=100 };
            frm.Controls.Add(new Label { Text="Naziv kategorije:",
                Location=new Point(15,28), AutoSize=true });
            frm.Controls.Add(txtNazivKat);
            frm.Controls.Add(new Label { Text="Default stopa %:",
                Location=new Point(15,63), AutoSize=true });
            frm.Controls.Add(numStopaKat);

            var btnSpr=new Button { Text="💾  Spremi",
                Location=new Point(120,105), Size=new Size(100,30),
                BackColor=Color.FromArgb(39,174,96), ForeColor=Color.White,
                FlatStyle=FlatStyle.Flat };
            btnSpr.FlatAppearance.BorderSize=0;
            btnSpr.Click+=(s,e) => {
                // An empty name makes Spremi do nothing, and the dialog stays open.
                if(string.IsNullOrWhiteSpace(txtNazivKat.Text)) return;
                _db.IzvrsiNaredbu("INSERT INTO KategorijeOS (GrupaID, Naziv, DefaultStopa) VALUES (@g,@n,@s)",
                    new SqlParameter("@g",grupaID),
                    new SqlParameter("@n",txtNazivKat.Text.Trim()),
                    new SqlParameter("@s",numStopaKat.Value));
                // The categories grid is reloaded after the dialog closes, for the group still
                // selected in the top grid.
                frm.Close();
                UcitajKategorije();
            };
            frm.Controls.Add(btnSpr);
            frm.ShowDialog(this);
        }

        /// <summary>
        /// Deletes the selected category after confirmation and reloads the list for the current
        /// group; with no selection it does nothing.
        /// </summary>
        void BrisiKategoriju()
        {
            if(_gridKat.SelectedRows.Count==0) return;
            var row=((DataRowView)_gridKat.SelectedRows[0].DataBoundItem).Row;
            int id=Convert.ToInt32(row["ID"]);
            if(MessageBox.Show($"Obrisati kategoriju '{row["Naziv"]}'?",
                "Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
            {
                try
                {
                    _db.IzvrsiNaredbu("DELETE FROM KategorijeOS WHERE ID=@id",new SqlParameter("@id",id));
                    UcitajKategorije();
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns the panel to new-group mode. Zeroing the rate does not change the life, because
        /// the link only fires for values above 0, and the life is then zeroed explicitly.
        /// </summary>
        void OcistiEditPanel()
        {
            _editGrupaID=0;
            lblNaslovEdit.Text="Odaberite grupu ili dodajte novu →";
            txtSifra.Clear(); txtNaziv.Clear(); txtOpis.Clear();
            numStopa.Value=0; numVijek.Value=0;
            txtKontoNab.Clear(); txtKontoAmo.Clear(); txtKontoIsp.Clear();
        }

        /// <summary>
        /// Shared grid setup: read-only, with one full row selected at a time, so SelectedRows[0]
        /// is the only selection. DataError is cancelled so cells the grid cannot display do not
        /// raise its error dialog.
        /// </summary>
        DataGridView KreirajGrid()
        {
            var g = new DataGridView {
                AllowUserToAddRows=false, AllowUserToDeleteRows=false,
                ReadOnly=true, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                MultiSelect=false, BackgroundColor=Color.White,
                BorderStyle=BorderStyle.FixedSingle, RowHeadersVisible=false,
                ColumnHeadersHeight=30, RowTemplate={Height=25},
                GridColor=Color.FromArgb(220,225,240),
                ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle {
                    BackColor=Color.FromArgb(30,64,115), ForeColor=Color.White,
                    Font=new Font("Segoe UI",9,FontStyle.Bold) },
                AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle {
                    BackColor=Color.FromArgb(248,250,255) },
                DefaultCellStyle={ SelectionBackColor=Color.FromArgb(200,220,255),
                    SelectionForeColor=Color.FromArgb(20,20,60) },
            };
            // Ignoriši greške prikaza podataka
            g.DataError += (s,e) => e.Cancel = true;
            return g;
        }
        /// <summary>
        /// Shows and formats one bound column by field name. A column that is not in the result is
        /// skipped instead of throwing, and right aligns the values to the right for numbers.
        /// </summary>
        void SC(DataGridView g,string field,string header,int width,bool right=false)
        {
            // Ako kolona ne postoji, preskoči
            if (!g.Columns.Contains(field)) return;
            g.Columns[field].Visible = true;
            g.Columns[field].HeaderText=header;
            g.Columns[field].Width=width;
            if(right) g.Columns[field].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
        }
        /// <summary>
        /// Header button at an absolute position, 26 pixels high, with a flat borderless look.
        /// </summary>
        Button DBtn(string text,Color bg,int x,int y,int w)
        {
            var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,26),
                BackColor=bg,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,
                Font=new Font("Segoe UI",8.5f)};
            b.FlatAppearance.BorderSize=0; return b;
        }
        /// <summary>
        /// Small picker button, placed one pixel higher so it lines up with the text box beside it.
        /// </summary>
        Button BtnKonto(string text,int x,int y)
        {
            var b=new Button{Text=text,Location=new Point(x,y-1),Size=new Size(28,24),
                BackColor=Color.FromArgb(52,152,219),ForeColor=Color.White,
                FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9,FontStyle.Bold)};
            b.FlatAppearance.BorderSize=0; return b;
        }
        /// <summary>
        /// Label moved 3 pixels down so its text lines up with a box placed at the same y.
        /// </summary>
        Label L(string t,int x,int y)
          => new Label{Text=t,Location=new Point(x,y+3),AutoSize=true};
        TextBox TB(int x,int y,int w)
          => new TextBox{Location=new Point(x,y),Width=w,Height=23};
        /// <summary>
        /// Warning box used for the validation messages in this form.
        /// </summary>
        void Upoz(string m)
          => MessageBox.Show(m,"Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
}
