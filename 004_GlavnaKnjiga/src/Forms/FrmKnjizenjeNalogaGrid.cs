/*
 * Shows a maximised window for entering one journal order directly in a grid, with the order
 * header stored in dbo.OpisNaloga and its lines in dbo.GlavnaKnjiga. The order moves through three
 * states held in _status: draft "N", which can be edited, posted "K" and reversed "S". SnimiNacrt
 * writes the order, Knjizi posts it and Storno reverses it. Keyboard entry follows a fixed path:
 * ProcessCmdKey or Editing_KeyDown commits the cell through PotvrdiAktivnuCeliju,
 * PomjeriSljedecuCeliju chooses the next cell, and FokusCelijuZaEdit opens it, while
 * database-backed suggestions appear in a floating list. Bank-statement rows can come from
 * UcitajIzPlatnogPrometa or the AI dialog, and paired rows leave link records that posting uses to
 * update the paid amounts of the source ledger lines.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// A single form instance edits one order at a time: _brNal, _status and _platniPrometVeze
    /// describe that order, and every editing path first checks that _status is "N".
    /// </summary>
    public class FrmKnjizenjeNalogaGrid : Form
    {
        TextBox txtBrNal, txtOpis, txtNapomena;
        ComboBox cmbTip;
        DateTimePicker dtpDatum;
        Label lblStatus, lblDuguje, lblPotrazuje, lblRazlika, lblHint;
        DataGridView grid;
        ToolStripButton btnSnimi, btnKnjizi, btnStorno, btnBrisi, btnPrint;
        /// <summary>
        /// True only after OsigurajErpKolone has confirmed all six audit columns; while false,
        /// Ucitaj treats every order as a draft and the new-order insert leaves out STATUS, KREIRAO
        /// and DATUMKREIRANJA.
        /// </summary>
        bool _imaErpKolone;
        /// <summary>
        /// Order number given to the constructor; when it has a value, OnLoadForm opens that order
        /// and any pending bank transfer is not applied.
        /// </summary>
        readonly int? _otvoriBrNal;
        /// <summary>
        /// _dirty marks unsaved edits for the close and new-order prompts and makes Knjizi save
        /// first; _ucitavanje is raised while code fills the controls so that their change handlers
        /// do not set _dirty.
        /// </summary>
        bool _dirty, _ucitavanje;
        /// <summary>
        /// Copy of the payment rows handed to UcitajIzPlatnogPrometa, kept until the form can show
        /// them; PrimijeniPlatniPrometPrenos consumes it and sets it back to null.
        /// </summary>
        DataTable _pendingPlatniPromet;
        /// <summary>
        /// Floating list placed under the current cell that offers GridSuggestion items for the
        /// Konto, Tip and Analitika columns.
        /// </summary>
        ListBox _suggestList;
        /// <summary>
        /// The TextBox currently editing a grid cell; Grid_EditingControlShowing moves the key and
        /// text handlers onto it so that only one editor raises them.
        /// </summary>
        TextBox _activeEditor;
        /// <summary>
        /// -1 means the order has not been saved yet; SnimiNacrt assigns the next free number on
        /// the first insert and sets it back to -1 if that transaction fails.
        /// </summary>
        int _brNal = -1;
        /// <summary>
        /// "N" is an editable draft, "K" is posted and locked, "S" is reversed; PostaviStatus keeps
        /// this field, the status label and the toolbar buttons in step.
        /// </summary>
        string _status = "N";
        /// <summary>
        /// Raised during a mouse press on the list and while PrihvatiPrijedlog writes the chosen
        /// code into the editor, so Editing_TextChanged does not query again and rebuild the list
        /// under the selection.
        /// </summary>
        bool _selectingSuggestion;
        /// <summary>
        /// Bank account and statement date that go with _pendingPlatniPromet; they are used for the
        /// balancing bank lines and for every date on the transferred rows.
        /// </summary>
        string _pendingKontoBanke = "";
        DateTime _pendingDatumIzvoda = DateTime.Today;
        /// <summary>
        /// Links from this order to the ledger lines it pays (source order, source line, amount);
        /// they are saved with the draft, loaded with an existing order, and consumed when the
        /// order is posted.
        /// </summary>
        readonly List<PlatniPrometVeza> _platniPrometVeze = new List<PlatniPrometVeza>();
        /// <summary>
        /// Column of the last suggestion request, used by PrihvatiPrijedlog when the grid no longer
        /// has a current cell.
        /// </summary>
        string _suggestColumn = "";
        /// <summary>
        /// Account value captured when editing of a Konto cell begins; Grid_CellEndEdit compares
        /// against it so that type and analytics are cleared only when the account really changed.
        /// </summary>
        string _kontoPrijeEdita = "";

        /// <summary>
        /// Shared colours: Green and Red also show whether the difference label is balanced, and
        /// Blue and Amber mark draft and reversed status.
        /// </summary>
        static readonly Color Blue = Color.FromArgb(22, 92, 160),
                              Green = Color.FromArgb(19, 122, 73),
                              Red = Color.FromArgb(175, 48, 48),
                              Amber = Color.FromArgb(180, 112, 28),
                              Bg = Color.FromArgb(245, 247, 250);

        /// <summary>
        /// The public constructors both route to the private nullable one: without a number the
        /// form starts a new draft on load, and with a number it opens that order.
        /// </summary>
        public FrmKnjizenjeNalogaGrid() : this(null) { }
        public FrmKnjizenjeNalogaGrid(int brNal) : this((int?)brNal) { }
        FrmKnjizenjeNalogaGrid(int? brNal)
        {
            _otvoriBrNal = brNal;
            Text = "GlavnaKnjiga — Finansijski nalog (GRID unos)";
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            Font = new Font("Segoe UI", 9.5f);
            KeyPreview = true;
            // A failure to set the icon is ignored so that the form still opens.
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            // Only controls are built here; every database access waits for the Load event in
            // OnLoadForm.
            Izgradi();
        }

        /// <summary>
        /// Builds the toolbar, the header fields, the hint bar, the grid with its event wiring, the
        /// floating suggestion list and the totals bar, then docks them in order.
        /// </summary>
        void Izgradi()
        {
            var tool = new ToolStrip
            {
                Dock = DockStyle.Top,
                BackColor = Color.White,
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 5, 6, 5),
                RenderMode = ToolStripRenderMode.System
            };
            // Novi(true) asks before discarding unsaved draft edits.
            Ts(tool, "＋ Novi", Green, (s, e) => Novi(true));
            btnSnimi = Ts(tool, "💾 Snimi nacrt   Ctrl+S", Blue, (s, e) => SnimiNacrt());
            Ts(tool, "🤖 AI Izvod", Color.FromArgb(102, 66, 170), (s, e) => UveziAiIzvod());
            btnKnjizi = Ts(tool, "✓ Knjiži", Color.FromArgb(10, 105, 58), (s, e) => Knjizi());
            tool.Items.Add(new ToolStripSeparator());
            btnPrint = Ts(tool, "⎙ Štampa / Preview", Color.FromArgb(70, 80, 95), (s, e) => PrintPreview());
            Ts(tool, "− Briši red   Del", Color.FromArgb(125, 72, 72), (s, e) => BrisiTrenutniRed());
            btnStorno = Ts(tool, "↺ Storno", Amber, (s, e) => Storno());
            btnBrisi = Ts(tool, "✕ Briši nacrt", Red, (s, e) => BrisiNacrt());
            tool.Items.Add(new ToolStripSeparator());
            // The overview form opens modeless, so this window stays usable.
            Ts(tool, "📘 Pregled naloga", Color.FromArgb(80, 100, 135), (s, e) => new FrmPregledKnjizenja().Show());
            Ts(tool, "Zatvori", Color.FromArgb(65, 65, 65), (s, e) => Close());

            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 126,
                BackColor = Color.White,
                Padding = new Padding(18, 12, 18, 8)
            };
            // Paints a narrow blue stripe along the left edge of the header panel.
            top.Paint += (s, e) => e.Graphics.FillRectangle(new SolidBrush(Blue), 0, 0, 6, top.Height);

            // Local factory for the small grey captions above the header inputs.
            Label L(string t, int x, int y) => new Label
            {
                Text = t,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(92, 100, 110),
                Font = new Font("Segoe UI", 8.5f)
            };
            top.Controls.Add(new Label
            {
                Text = "FINANSIJSKI NALOG",
                Location = new Point(22, 12),
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 16),
                ForeColor = Color.FromArgb(35, 45, 58)
            });
            // PostaviStatus overwrites this text and colour; IznosCelijeIspravan also writes its
            // amount-format message here.
            lblStatus = new Label
            {
                Text = "NACRT",
                Location = new Point(225, 13),
                Size = new Size(160, 29),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Blue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9)
            };
            top.Controls.Add(lblStatus);
            top.Controls.Add(L("Broj naloga", 22, 55)); top.Controls.Add(L("Datum", 132, 55));
            top.Controls.Add(L("Tip", 270, 55)); top.Controls.Add(L("Opis naloga", 375, 55));
            top.Controls.Add(L("Napomena", 825, 55));

            // Read-only display of the order number; Novi shows "AUTO" until the first save
            // assigns a real number.
            txtBrNal = new TextBox
            {
                Location = new Point(22, 76),
                Width = 90,
                Height = 27,
                ReadOnly = true,
                BackColor = Color.FromArgb(245, 247, 250),
                Font = new Font("Consolas", 10, FontStyle.Bold)
            };
            dtpDatum = new DateTimePicker { Location = new Point(132, 76), Width = 120, Format = DateTimePickerFormat.Short };
            // DropDown style lets the user type a type that is not in the list; SnimiNacrt
            // truncates the text to the TIPNAL column length.
            cmbTip = new ComboBox { Location = new Point(270, 76), Width = 85, DropDownStyle = ComboBoxStyle.DropDown };
            cmbTip.Items.AddRange(new object[] { "MEM", "ULF", "IZF", "IZV", "BLG", "ORD", "KOR", "PLT", "POCET" });
            txtOpis = new TextBox { Location = new Point(375, 76), Width = 430 };
            txtNapomena = new TextBox { Location = new Point(825, 76), Width = 330, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            top.Controls.AddRange(new Control[] { txtBrNal, dtpDatum, cmbTip, txtOpis, txtNapomena });
            // Only the TextBox controls get a TextChanged handler in this loop; the date picker
            // and the combo box are hooked separately below.
            foreach (Control cc in new Control[] { dtpDatum, cmbTip, txtOpis, txtNapomena })
            {
                var tb = cc as TextBox;
                if (tb != null)
                    tb.TextChanged += (s, e) => { if (!_ucitavanje) _dirty = true; };
            }
            dtpDatum.ValueChanged += (s, e) => { if (!_ucitavanje) _dirty = true; };
            cmbTip.TextChanged += (s, e) => { if (!_ucitavanje) _dirty = true; };

            var hintPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.FromArgb(232, 240, 250),
                Padding = new Padding(12, 9, 8, 4)
            };
            // Besides the static key guide, this label is the message line for F4, Ctrl+D, saving
            // and both import paths.
            lblHint = new Label
            {
                Dock = DockStyle.Fill,
                Text = "ENTER: Konto → Tip → Analitika → Duguje → Potražuje → Datum dokumenta → Dokument/Veza → Opis → Valuta → novi red/Konto  •  F2 Konto  •  F3 Analitika  •  F4 Protustavka  •  Ctrl+D Kopiraj stavku  •  DEL Briši red",
                ForeColor = Color.FromArgb(45, 77, 112),
                Font = new Font("Segoe UI Semibold", 9)
            };
            hintPanel.Controls.Add(lblHint);

            // EditOnEnter opens the editor as soon as a cell becomes current, which the
            // Enter-driven navigation and the suggestion list rely on.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = true,
                RowHeadersWidth = 34,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 36,
                RowTemplate = { Height = 29 },
                GridColor = Color.FromArgb(224, 229, 235)
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(38, 62, 88),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 40, 46),
                SelectionBackColor = Color.FromArgb(218, 233, 250),
                SelectionForeColor = Color.FromArgb(20, 45, 75),
                Font = new Font("Segoe UI", 9.5f)
            };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 253);
            DodajKolone();

            // Grid_ValidateAmount cancels leaving an amount cell whose text does not parse, so the
            // user cannot move away from a bad amount.
            grid.CellValidating += Grid_ValidateAmount;
            grid.CellEndEdit += Grid_CellEndEdit;
            grid.CellBeginEdit += Grid_CellBeginEdit;
            // Rbr changes are excluded because AzurirajRbr rewrites that column on every add and
            // remove and would otherwise mark the order dirty.
            grid.CellValueChanged += (s, e) => { if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name != "Rbr") { if (!_ucitavanje) _dirty = true; AzurirajSaldo(); } };
            grid.RowsAdded += (s, e) => AzurirajRbr();
            // Removing a row renumbers, re-totals and marks the order dirty unless code is filling
            // the grid.
            grid.RowsRemoved += (s, e) => { AzurirajRbr(); AzurirajSaldo(); if (!_ucitavanje) _dirty = true; };
            grid.KeyDown += Grid_KeyDown;
            grid.EditingControlShowing += Grid_EditingControlShowing;
            // Cell conversion errors are swallowed instead of throwing, for example text left in a
            // cell that was holding a decimal.
            grid.DataError += (s, e) => { e.ThrowException = false; };

            // The list belongs to the form, not to the grid, so PrikaziPrijedloge converts cell
            // coordinates into form coordinates before placing it.
            _suggestList = new ListBox
            {
                Visible = false,
                IntegralHeight = false,
                Height = 180,
                Width = 420,
                Font = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            _suggestList.DoubleClick += (s, e) => PrihvatiPrijedlog();
            // The flag covers the mouse press on the list so that text changes during the click do
            // not re-run the query.
            _suggestList.MouseDown += (s, e) => _selectingSuggestion = true;
            _suggestList.MouseUp += (s, e) => _selectingSuggestion = false;

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.White,
                Padding = new Padding(14, 9, 14, 7)
            };
            bottom.Paint += (s, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(218, 224, 232)), 0, 0, bottom.Width, 0);
            // Totals labels that AzurirajSaldo rewrites after every change.
            lblDuguje = SumLabel("DUGUJE   0,00", 18, Color.FromArgb(35, 65, 95));
            lblPotrazuje = SumLabel("POTRAŽUJE   0,00", 270, Color.FromArgb(35, 65, 95));
            lblRazlika = SumLabel("RAZLIKA   0,00", 555, Green);
            bottom.Controls.AddRange(new Control[] { lblDuguje, lblPotrazuje, lblRazlika });
            var napomena = new Label
            {
                Text = "Stavke se snimaju tek sa 'Snimi nacrt'. Knjižen nalog je read-only.",
                AutoSize = true,
                Location = new Point(850, 21),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                ForeColor = Color.Gray
            };
            bottom.Controls.Add(napomena);

            // Controls added later dock further out: the toolbar ends up at the very top, then the
            // header, then the hint bar, the totals bar sits at the bottom, and the grid, added
            // first, fills what remains.
            Controls.Add(grid);
            Controls.Add(_suggestList);
            // Keeps the suggestion list drawn above the grid.
            _suggestList.BringToFront();
            Controls.Add(bottom);
            Controls.Add(hintPanel);
            Controls.Add(top);
            Controls.Add(tool);
            // Loading is deferred to the Load event so that the handle exists for the BeginInvoke
            // calls used by Novi and the focus helpers.
            Load += (s, e) => OnLoadForm();
            FormClosing += Frm_FormClosing;
            KeyDown += Frm_KeyDown;
        }

        /// <summary>
        /// Column Name values are the keys every other method uses through Cells[...]; Rbr,
        /// NazivKonta and NazivAnal are read-only and filled only by code.
        /// </summary>
        void DodajKolone()
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Rbr",
                HeaderText = "#",
                Width = 42,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Konto",
                HeaderText = "Konto  [F2]",
                Width = 95,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "NazivKonta",
                HeaderText = "Naziv konta",
                Width = 215,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Tip",
                HeaderText = "Tip",
                Width = 55,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Analitika",
                HeaderText = "Analitika [F3]",
                Width = 95,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "NazivAnal",
                HeaderText = "Naziv analitike / komitent",
                Width = 220,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            var col = new DataGridViewTextBoxColumn
            {
                Name = "Duguje",
                HeaderText = "Duguje",
                Width = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The N2 format applies only while the cell holds a number, which is why the code
            // stores amounts as decimals such as 0m rather than as text.
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            col.DefaultCellStyle.Format = "N2";
            grid.Columns.Add(col);
            col = new DataGridViewTextBoxColumn
            {
                Name = "Potrazuje",
                HeaderText = "Potražuje",
                Width = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            col.DefaultCellStyle.Format = "N2";
            grid.Columns.Add(col);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DatumDok", HeaderText = "Datum dokumenta", Width = 115, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BrojDok", HeaderText = "Dokument / veza", Width = 145, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Opis", HeaderText = "Opis knjiženja", Width = 230, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valuta", HeaderText = "Valuta", Width = 105, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        /// <summary>
        /// Creates a coloured text button, attaches the click handler, adds it to the strip and
        /// returns it so PostaviStatus and AzurirajSaldo can enable or disable it.
        /// </summary>
        ToolStripButton Ts(ToolStrip ts, string text, Color bg, EventHandler click)
        {
            var b = new ToolStripButton(text)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                BackColor = bg,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9),
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(2),
            };
            b.Click += click;
            ts.Items.Add(b);
            return b;
        }

        /// <summary>
        /// Large coloured label at a fixed height in the totals bar; only the x position and the
        /// colour vary between the three totals.
        /// </summary>
        Label SumLabel(string text, int x, Color c) => new Label
        {
            Text = text,
            Location = new Point(x, 13),
            Size = new Size(245, 38),
            ForeColor = c,
            Font = new Font("Segoe UI Semibold", 12.5f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        /// <summary>
        /// A failed schema check is treated as missing audit columns so the form still opens. An
        /// existing order loads its header and lines and then its pending bank links; a new form
        /// starts an empty draft and then applies any bank transfer queued before it was shown.
        /// </summary>
        void OnLoadForm()
        {
            try { _imaErpKolone = OsigurajErpKolone(); }
            catch { _imaErpKolone = false; }
            if (_otvoriBrNal.HasValue) { Ucitaj(_otvoriBrNal.Value); UcitajPlatniPrometVeze(_otvoriBrNal.Value); }
            else
            {
                Novi(false);
                if (_pendingPlatniPromet != null) PrimijeniPlatniPrometPrenos();
            }
        }
        /// <summary>
        /// Resets the form to an unsaved draft without lines, optionally asking first. The order
        /// date is today when the working year equals the calendar year, and otherwise 1 January of
        /// the working year.
        /// </summary>
        void Novi(bool pitajZaPromjene = true)
        {
            // When the user declines to lose changes, nothing is reset.
            if (pitajZaPromjene && !PotvrdiGubitakPromjena()) return;
            _ucitavanje = true;
            try
            {
                _brNal = -1; _status = "N"; _dirty = false; _platniPrometVeze.Clear();
                txtBrNal.Text = "AUTO"; txtOpis.Clear(); txtNapomena.Clear(); cmbTip.Text = "MEM";
                int ag = DateTime.Today.Year;
                // If the working year cannot be read, the calendar year is used, so the date
                // defaults to today.
                try { ag = NorneRia.Helpers.DatabaseManager.Instance.DohvatiRadnuGodinu(); } catch { }
                dtpDatum.Value = DateTime.Today.Year == ag ? DateTime.Today : new DateTime(ag, 1, 1); grid.Rows.Clear();
                // Unlocks the grid and the header inputs that Ucitaj may have locked for a posted
                // order.
                PostaviStatus("N"); grid.ReadOnly = false; grid.AllowUserToAddRows = true; grid.AllowUserToDeleteRows = true;
                txtOpis.ReadOnly = txtNapomena.ReadOnly = false; dtpDatum.Enabled = cmbTip.Enabled = true;
                AzurirajSaldo(); _dirty = false;
            }
            finally { _ucitavanje = false; _dirty = false; }
            // Focus is set after the current event finishes, once the cleared grid has laid out
            // its new row.
            BeginInvoke(new Action(() => FokusNovaStavka()));
        }

        /// <summary>
        /// Loads the header and all lines of one order. If the header is missing, a message is
        /// shown and the form keeps its previous state; the finally block still clears the flags.
        /// Lines are read in rbr order, with names joined from Konta and Komitenti and null amounts
        /// read as 0.
        /// </summary>
        void Ucitaj(int brNal)
        {
            _ucitavanje = true;
            try
            {
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TOP 1 * FROM dbo.OpisNaloga WHERE BRNAL=@b",
                    P("@b", brNal));
                if (dt.Rows.Count == 0) { MessageBox.Show("Nalog nije pronađen."); return; }
                DataRow r = dt.Rows[0];
                _brNal = brNal;
                txtBrNal.Text = brNal.ToString();
                dtpDatum.Value = Convert.ToDateTime(r["DATUM"]);
                txtOpis.Text = r["OPIS"]?.ToString() ?? "";
                cmbTip.Text = r["TIPNAL"]?.ToString()?.Trim() ?? "MEM";
                txtNapomena.Text = dt.Columns.Contains("NAPOMENA") ? r["NAPOMENA"]?.ToString() ?? "" : "";
                // The stored status is trusted only when the audit columns exist; otherwise every
                // order opens as an editable draft.
                _status = _imaErpKolone && dt.Columns.Contains("STATUS")
                          ? (r["STATUS"]?.ToString() ?? "N").Trim()
                          : "N";
                DataTable stavke = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT g.rbr,g.konto,ISNULL(k.opis,'') NazivKonta,ISNULL(g.TipAnalitike,' ') Tip,
       ISNULL(g.analitika,0) Analitika,ISNULL(LTRIM(RTRIM(ISNULL(km.NAZ1,'')+' '+ISNULL(km.NAZ2,''))),'') NazivAnal,
       ISNULL(g.duguje,0) Duguje,ISNULL(g.potrazuje,0) Potrazuje,g.datnal DatumDok,ISNULL(g.brojdok,'') BrojDok,
       ISNULL(g.opis,'') Opis,g.valuta
FROM dbo.GlavnaKnjiga g
LEFT JOIN dbo.Konta k ON k.konto=g.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=g.TipAnalitike AND km.SIFRA=g.analitika
WHERE g.brnal=@b ORDER BY g.rbr", P("@b", brNal));
                // Rows.Clear runs under _ucitavanje, so the RowsRemoved handler does not mark the
                // order dirty.
                grid.Rows.Clear();
                foreach (DataRow s in stavke.Rows)
                {
                    int i = grid.Rows.Add();
                    var row = grid.Rows[i];
                    row.Cells["Rbr"].Value = s["rbr"];
                    row.Cells["Konto"].Value = s["konto"]?.ToString()?.Trim();
                    row.Cells["NazivKonta"].Value = s["NazivKonta"]?.ToString();
                    row.Cells["Tip"].Value = s["Tip"]?.ToString()?.Trim();
                    // Zero analytics is shown as the text "0"; other codes are shown as their text
                    // form.
                    row.Cells["Analitika"].Value = Convert.ToInt32(s["Analitika"]) == 0 ? "0" : s["Analitika"].ToString();
                    row.Cells["NazivAnal"].Value = s["NazivAnal"]?.ToString();
                    row.Cells["Duguje"].Value = Convert.ToDecimal(s["Duguje"]);
                    row.Cells["Potrazuje"].Value = Convert.ToDecimal(s["Potrazuje"]);
                    // Dates are kept as dd.MM.yyyy text because the cells are plain text columns;
                    // a line without a document date shows the order date.
                    row.Cells["DatumDok"].Value = s["DatumDok"] == DBNull.Value ? dtpDatum.Value.ToString("dd.MM.yyyy") : Convert.ToDateTime(s["DatumDok"]).ToString("dd.MM.yyyy");
                    row.Cells["BrojDok"].Value = s["BrojDok"]?.ToString();
                    row.Cells["Opis"].Value = s["Opis"]?.ToString();
                    row.Cells["Valuta"].Value = s["valuta"] == DBNull.Value ? "" : Convert.ToDateTime(s["valuta"]).ToString("dd.MM.yyyy");
                }
                PostaviStatus(_status);
                // Only drafts stay editable; a posted or reversed order gets a read-only grid and
                // locked header inputs.
                bool editable = (_status == "N");
                grid.ReadOnly = !editable;
                grid.AllowUserToAddRows = editable;
                grid.AllowUserToDeleteRows = editable;
                txtOpis.ReadOnly = !editable;
                txtNapomena.ReadOnly = !editable;
                dtpDatum.Enabled = editable;
                cmbTip.Enabled = editable;
                // _dirty is cleared last because the cell assignments above may have raised change
                // events.
                AzurirajRbr(); AzurirajSaldo(); _dirty = false;
            }
            catch (Exception ex) { MessageBox.Show("Greška otvaranja naloga:\n" + ex.Message); }
            finally { _ucitavanje = false; _dirty = false; }
        }

        /// <summary>
        /// Sets the status text and colour and the button states. Deleting needs a saved draft;
        /// reversal needs a posted order with a number. AzurirajSaldo later narrows the posting
        /// button to balanced, saved orders with lines.
        /// </summary>
        void PostaviStatus(string s)
        {
            _status = s;
            if (s == "K") { lblStatus.Text = "KNJIŽENO — ZAKLJUČANO"; lblStatus.BackColor = Green; }
            else if (s == "S") { lblStatus.Text = "STORNO"; lblStatus.BackColor = Amber; }
            else { lblStatus.Text = "NACRT — DIREKTNI GRID UNOS"; lblStatus.BackColor = Blue; }
            bool editable = s == "N";
            btnSnimi.Enabled = editable;
            btnKnjizi.Enabled = editable;
            btnBrisi.Enabled = editable && _brNal > 0;
            btnStorno.Enabled = s == "K" && _brNal > 0;
        }

        /// <summary>
        /// Intercepts keys before the grid or its editor sees them, but only in a draft while the
        /// grid or its editor has focus. Shortcut keys are checked first, then the arrows, Escape
        /// and Enter go to a visible suggestion list, and otherwise Enter commits and moves along
        /// the entry order. Returning true consumes the key, so the grid's own Enter action of
        /// moving down does not run.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            bool gridAktivan = grid != null && (grid.ContainsFocus || (_activeEditor != null && _activeEditor.Focused));
            if (_status == "N" && gridAktivan)
            {
                if ((keyData & Keys.Control) == Keys.Control && key == Keys.D)
                {
                    // The open cell is committed before copying so that the copy includes the
                    // value just typed.
                    SakrijPrijedloge(); ZavrsiAktivnuCeliju(); KopirajStavkuCtrlD(); return true;
                }
                if (key == Keys.Delete)
                {
                    SakrijPrijedloge(); BrisiTrenutniRed(); return true;
                }
                if (key == Keys.F4)
                {
                    SakrijPrijedloge(); ZavrsiAktivnuCeliju();
                    // F4 commits first so that the counter line reads the amount as typed.
                    KreirajProtustavkuIzTrenutnogReda(); return true;
                }
                if (key == Keys.F2 && gridAktivan)
                {
                    SakrijPrijedloge(); ZavrsiAktivnuCeliju(); OtvoriKontoLookup(); return true;
                }
                if (key == Keys.F3 && gridAktivan)
                {
                    SakrijPrijedloge(); ZavrsiAktivnuCeliju(); OtvoriAnalLookup(); return true;
                }
                // While the list shows items, the arrow keys, Escape and Enter act on the list
                // instead of the grid.
                if (_suggestList != null && _suggestList.Visible && _suggestList.Items.Count > 0)
                {
                    if (key == Keys.Down) { PomjeriIzborPrijedloga(1); return true; }
                    if (key == Keys.Up) { PomjeriIzborPrijedloga(-1); return true; }
                    if (key == Keys.Escape) { SakrijPrijedloge(); return true; }
                    if (key == Keys.Return) { PrihvatiPrijedlog(); return true; }
                }
                if (key == Keys.Return)
                {
                    // The row and column are captured before committing, so the next cell is
                    // worked out from the cell the user pressed Enter in.
                    int oldRow = grid.CurrentCell != null ? grid.CurrentCell.RowIndex : -1;
                    string oldColumn = grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : "";
                    ZavrsiAktivnuCeliju();
                    PomjeriSljedecuCeliju(oldRow, oldColumn);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves the list selection by one step and clamps it to the list. With no selection,
        /// either direction selects the first item. TopIndex keeps up to three earlier items
        /// visible: with 10 items at index 8, a step down gives 9, another step stays at 9, and the
        /// top shown item is 6.
        /// </summary>
        void PomjeriIzborPrijedloga(int smjer)
        {
            if (_suggestList == null || _suggestList.Items.Count == 0) return;
            int idx = _suggestList.SelectedIndex;
            if (idx < 0) idx = 0;
            else idx = Math.Max(0, Math.Min(_suggestList.Items.Count - 1, idx + smjer));
            _suggestList.SelectedIndex = idx;
            if (idx >= 0) _suggestList.TopIndex = Math.Max(0, idx - 3);
        }

        /// <summary>
        /// Commits only a cell that is in edit mode; exceptions are swallowed, and an amount that
        /// fails validation stays in edit mode.
        /// </summary>
        void ZavrsiAktivnuCeliju()
        {
            try
            {
                if (grid != null && grid.IsCurrentCellInEditMode)
                    PotvrdiAktivnuCeliju();
            }
            catch { }
        }

        /// <summary>
        /// The grid can reuse one editing control for many cells, so the handlers are first removed
        /// from the previous editor; otherwise each key would be handled more than once. Selecting
        /// the editor text is deferred until the editor is shown, and the lookup columns show
        /// suggestions for the current text at once.
        /// </summary>
        void Grid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (_activeEditor != null)
            {
                _activeEditor.KeyDown -= Editing_KeyDown;
                _activeEditor.TextChanged -= Editing_TextChanged;
            }
            _activeEditor = e.Control as TextBox;
            if (_activeEditor == null) return;
            _activeEditor.KeyDown += Editing_KeyDown;
            _activeEditor.TextChanged += Editing_TextChanged;
            BeginInvoke(new Action(() => { try { OznaciTrenutniEditor(); } catch { } }));
            string col = grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : "";
            _suggestColumn = col;
            if (col == "Konto" || col == "Tip" || col == "Analitika")
                BeginInvoke(new Action(() => PrikaziPrijedloge(_activeEditor.Text)));
            else
                SakrijPrijedloge();
        }

        /// <summary>
        /// Re-queries suggestions on each keystroke in a lookup column, except while a suggestion
        /// is being written into the editor.
        /// </summary>
        void Editing_TextChanged(object sender, EventArgs e)
        {
            if (_selectingSuggestion) return;
            if (_activeEditor == null) return;
            string col = grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : "";
            if (col != "Konto" && col != "Tip" && col != "Analitika") return;
            _suggestColumn = col;
            PrikaziPrijedloge(_activeEditor.Text);
        }

        /// <summary>
        /// Handles keys inside the editor. With a visible list, Up, Down, Enter and Escape move,
        /// accept or hide the selection. Otherwise Enter on an empty Tip cell sets "-" with
        /// analytics 0 and then moves on only if the cell commits.
        /// </summary>
        void Editing_KeyDown(object sender, KeyEventArgs e)
        {
            if (_suggestList != null && _suggestList.Visible && _suggestList.Items.Count > 0)
            {
                if (e.KeyCode == Keys.Down)
                {
                    e.SuppressKeyPress = true;
                    int newIndex = _suggestList.SelectedIndex < 0
                        ? 0
                        : Math.Min(_suggestList.Items.Count - 1, _suggestList.SelectedIndex + 1);
                    _suggestList.SelectedIndex = newIndex;
                    return;
                }
                if (e.KeyCode == Keys.Up)
                {
                    e.SuppressKeyPress = true;
                    // Up from the first item stays on the first item instead of clearing the
                    // selection.
                    int newIndex = _suggestList.SelectedIndex <= 0
                        ? 0
                        : _suggestList.SelectedIndex - 1;
                    _suggestList.SelectedIndex = newIndex;
                    return;
                }
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    PrihvatiPrijedlog();
                    return;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    SakrijPrijedloge();
                    return;
                }
            }
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                if ((grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : "") == "Tip" && grid.CurrentRow != null)
                {
                    // The editor text is preferred because it is newer than the cell value; the
                    // cell is read only when no editor exists.
                    var typedTipText = _activeEditor != null ? _activeEditor.Text.Trim() : null;
                    if (typedTipText == null)
                        typedTipText = grid.CurrentRow.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(typedTipText))
                    {
                        grid.CurrentRow.Cells["Tip"].Value = "-";
                        grid.CurrentRow.Cells["Analitika"].Value = 0;
                        grid.CurrentRow.Cells["NazivAnal"].Value = "";
                        if (_activeEditor != null) _activeEditor.Text = "-";
                    }
                }
                // The move happens only when the commit succeeds, so an invalid amount keeps the
                // user in the cell.
                if (PotvrdiAktivnuCeliju()) PomjeriSljedecuCeliju();
            }
        }

        /// <summary>
        /// Fills and places the suggestion list for the current lookup cell, using queries
        /// parameterised by the trimmed text. Konto matches by code prefix or description, Tip
        /// merges the "-" entry with the types from the type table and from partners, and Analitika
        /// lists partners of the row's type. Any failure hides the list.
        /// </summary>
        void PrikaziPrijedloge(string tekst)
        {
            if (_activeEditor == null || grid.CurrentCell == null || _status != "N") return;
            string col = grid.CurrentCell.OwningColumn.Name;
            if (col != "Konto" && col != "Tip" && col != "Analitika") { SakrijPrijedloge(); return; }
            try
            {
                string q = (tekst ?? "").Trim();
                // A lone "0" that is fully selected is the default analytics value, so it is
                // treated as an empty search and every partner of the type is listed.
                if (col == "Analitika" && q == "0" && _activeEditor.SelectionLength == _activeEditor.TextLength)
                    q = "";
                DataTable dt;
                if (col == "Konto")
                {
                    // Up to 20 accounts; when a search is given, accounts whose code starts with
                    // it come before those that only match by description.
                    dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT TOP 20 LTRIM(RTRIM(konto)) Sifra, ISNULL(opis,'') Naziv, ISNULL(TipAnalitike,'') Extra
FROM dbo.Konta
WHERE (@q='' OR LTRIM(RTRIM(konto)) LIKE @q+'%' OR opis LIKE '%'+@q+'%')
ORDER BY CASE WHEN LTRIM(RTRIM(konto)) LIKE @q+'%' THEN 0 ELSE 1 END, konto", P("@q", q));
                }
                else if (col == "Tip")
                {
                    // The "-" entry always sorts first; grouping by code collapses a type that
                    // occurs in both sources, and MAX keeps one of its names.
                    dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT TOP 50 Sifra, MAX(Naziv) Naziv, '' Extra
FROM (
    SELECT '-' AS Sifra, '-- Bez analitike --' AS Naziv
    UNION ALL
    SELECT LTRIM(RTRIM(TIP)) AS Sifra, ISNULL(OPIS,'') AS Naziv
    FROM dbo.TipKomitenta
    WHERE NULLIF(LTRIM(RTRIM(TIP)),'') IS NOT NULL
    UNION ALL
    SELECT DISTINCT LTRIM(RTRIM(TIP)) AS Sifra, 'Tip iz komitenata' AS Naziv
    FROM dbo.Komitenti
    WHERE NULLIF(LTRIM(RTRIM(TIP)),'') IS NOT NULL
) x
WHERE (@q='' OR Sifra LIKE @q+'%' OR Naziv LIKE '%'+@q+'%')
GROUP BY Sifra
ORDER BY CASE WHEN Sifra='-' THEN 0 ELSE 1 END, Sifra", P("@q", q));
                }
                else
                {
                    string tip = grid.CurrentRow != null ? grid.CurrentRow.Cells["Tip"].Value?.ToString()?.Trim() ?? "" : "";
                    // Analytics cannot be suggested until the row has a type, because the partner
                    // query filters on it.
                    if (string.IsNullOrWhiteSpace(tip)) { SakrijPrijedloge(); return; }
                    dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT TOP 20 CAST(SIFRA AS varchar(20)) Sifra,
       LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) Naziv, TIP Extra
FROM dbo.Komitenti
WHERE TIP=@t AND (@q='' OR CAST(SIFRA AS varchar(20)) LIKE @q+'%' OR NAZ1 LIKE '%'+@q+'%' OR NAZ2 LIKE '%'+@q+'%')
ORDER BY CASE WHEN CAST(SIFRA AS varchar(20)) LIKE @q+'%' THEN 0 ELSE 1 END, SIFRA", P("@t", tip), P("@q", q));
                }
                _suggestList.BeginUpdate();
                _suggestList.Items.Clear();
                foreach (DataRow r in dt.Rows)
                    _suggestList.Items.Add(new GridSuggestion
                    {
                        Sifra = r["Sifra"]?.ToString()?.Trim() ?? "",
                        Naziv = r["Naziv"]?.ToString()?.Trim() ?? "",
                        Extra = r["Extra"]?.ToString()?.Trim() ?? ""
                    });
                _suggestList.EndUpdate();
                if (_suggestList.Items.Count == 0) { SakrijPrijedloge(); return; }
                // An exact case-insensitive code match wins, then the first code that starts with
                // the text, and otherwise the first item. For the search "12" over the items 1200,
                // 12 and 13, index 1 is selected.
                int selectedIndex = 0;
                int matchedIndex = -1;
                for (int i = 0; i < _suggestList.Items.Count; i++)
                {
                    var item = _suggestList.Items[i] as GridSuggestion;
                    if (item == null) continue;
                    if (!string.IsNullOrWhiteSpace(q) && string.Equals(item.Sifra, q, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i; matchedIndex = i; break;
                    }
                    if (matchedIndex < 0 && !string.IsNullOrWhiteSpace(q) && item.Sifra.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                        matchedIndex = i;
                }
                if (matchedIndex >= 0) selectedIndex = matchedIndex;
                _suggestList.SelectedIndex = selectedIndex;
                // The cell rectangle goes from grid coordinates to screen coordinates and then to
                // form coordinates, placing the list just under the cell.
                Rectangle r2 = grid.GetCellDisplayRectangle(grid.CurrentCell.ColumnIndex, grid.CurrentCell.RowIndex, true);
                Point p = grid.PointToScreen(new Point(r2.Left, r2.Bottom));
                Point cp = this.PointToClient(p);
                _suggestList.Location = cp;
                _suggestList.Width = col == "Konto" ? 440 : (col == "Analitika" ? 520 : 360);
                // About 24 pixels per item plus 6, kept between 56 and 190: 3 items give 78, and
                // 20 items are capped at 190 and scroll.
                _suggestList.Height = Math.Min(190, Math.Max(56, _suggestList.Items.Count * 24 + 6));
                _suggestList.Visible = true;
                _suggestList.BringToFront();
            }
            catch { SakrijPrijedloge(); }
        }

        /// <summary>
        /// Applies the selected suggestion to the row. The code goes into the editor first so that
        /// the commit, and with it Grid_CellEndEdit, sees it; then the row cells are set directly.
        /// A new account clears type and analytics, and a new type resets analytics. Navigation
        /// then continues from the captured row and column.
        /// </summary>
        void PrihvatiPrijedlog()
        {
            if (_suggestList == null || !_suggestList.Visible || _suggestList.SelectedItem == null || grid.CurrentRow == null) return;
            var item = _suggestList.SelectedItem as GridSuggestion;
            if (item == null) return;
            string col = grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : _suggestColumn;
            int oldRow = grid.CurrentCell != null ? grid.CurrentCell.RowIndex : -1;
            var row = grid.CurrentRow;
            _selectingSuggestion = true;
            try
            {
                if (_activeEditor != null) _activeEditor.Text = item.Sifra;
                ZavrsiAktivnuCeliju();
                if (col == "Konto")
                {
                    row.Cells["Konto"].Value = item.Sifra;
                    row.Cells["NazivKonta"].Value = item.Naziv;
                    row.Cells["Tip"].Value = "";
                    row.Cells["Analitika"].Value = 0;
                    row.Cells["NazivAnal"].Value = "";
                }
                else if (col == "Tip")
                {
                    // A blank code from the type list is stored as "-", meaning no analytics.
                    row.Cells["Tip"].Value = string.IsNullOrWhiteSpace(item.Sifra) ? "-" : item.Sifra;
                    row.Cells["Analitika"].Value = 0;
                    row.Cells["NazivAnal"].Value = "";
                }
                else if (col == "Analitika")
                {
                    row.Cells["Analitika"].Value = item.Sifra;
                    row.Cells["NazivAnal"].Value = item.Naziv;
                    // Looks up the partner name again, so a code the list returned but the lookup
                    // cannot find is marked in the name cell.
                    ValidirajAnalitiku(row, false);
                }
            }
            finally { SakrijPrijedloge(); _selectingSuggestion = false; }
            PomjeriSljedecuCeliju(oldRow, col);
        }

        void SakrijPrijedloge()
        {
            if (_suggestList != null) _suggestList.Visible = false;
        }

                /// <summary>
                /// Handles keys that reach the grid itself rather than an editor, in drafts only:
                /// Insert opens the new-entry row, and F2, F3, F4 and Delete run the same actions
                /// as in ProcessCmdKey.
                /// </summary>
                void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (_status != "N") return;
            if (e.KeyCode == Keys.Insert)
            {
                e.Handled = true;
                SakrijPrijedloge();
                FokusNovaStavka();
                return;
            }
            if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                SakrijPrijedloge();
                OtvoriKontoLookup();
                return;
            }
            if (e.KeyCode == Keys.F3)
            {
                e.Handled = true;
                SakrijPrijedloge();
                OtvoriAnalLookup();
                return;
            }
            if (e.KeyCode == Keys.F4)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                KreirajProtustavkuIzTrenutnogReda();
                return;
            }
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                BrisiTrenutniRed();
                return;
            }
        }

        /// <summary>
        /// Appends a counter line to the current line: it copies date, document, description and
        /// due date, leaves account and analytics empty, and swaps the amounts. A source with
        /// Duguje 100 and Potrazuje 0 gives a new line with Duguje 0 and Potrazuje 100, so the pair
        /// adds nothing to the difference.
        /// </summary>
        void KreirajProtustavkuIzTrenutnogReda()
        {
            if (_status != "N" || grid.CurrentRow == null) return;
            ZavrsiAktivnuCeliju();

            int sourceIndex = grid.CurrentRow.Index;
            var source = sourceIndex >= 0 && sourceIndex < grid.Rows.Count ? grid.Rows[sourceIndex] : null;
            // The uncommitted new-entry row and a missing row are rejected because there is
            // nothing to mirror yet.
            if (source == null || source.IsNewRow)
            {
                MessageBox.Show("Prvo unesite stavku pa pritisnite F4 za protustavku.");
                return;
            }

            decimal du = Dec(source.Cells["Duguje"].Value);
            decimal po = Dec(source.Cells["Potrazuje"].Value);
            if (du == 0 && po == 0)
            {
                MessageBox.Show("Za protustavku prvo unesite iznos Duguje ili Potražuje.");
                return;
            }

            // Always create a new line first. This preserves the existing journal line exactly as typed.
            int targetIndex = grid.Rows.Add();
            var target = grid.Rows[targetIndex];

            // Prepare an empty opposite counterpart. Konto and analytics must be entered consciously by user.
            target.Cells["Konto"].Value = "";
            target.Cells["NazivKonta"].Value = "";
            target.Cells["Tip"].Value = "";
            target.Cells["Analitika"].Value = 0;
            target.Cells["NazivAnal"].Value = "";
            // Prefill only header/date/document helper fields. Do not copy selected row's amount/analytics/konto.
            target.Cells["DatumDok"].Value = source.Cells["DatumDok"].Value ?? dtpDatum.Value.ToString("dd.MM.yyyy");
            target.Cells["BrojDok"].Value = source.Cells["BrojDok"].Value;
            target.Cells["Opis"].Value = source.Cells["Opis"].Value;
            // Empty date cells fall back to the order date.
            target.Cells["Valuta"].Value = source.Cells["Valuta"].Value ?? dtpDatum.Value.ToString("dd.MM.yyyy");

            // Business rule: original Duguje becomes new Potražuje; original Potražuje becomes new Duguje.
            target.Cells["Duguje"].Value = po;
            target.Cells["Potrazuje"].Value = du;

            AzurirajRbr();
            AzurirajSaldo();
            _dirty = true;

            FokusCelijuZaEdit(target, "Konto");
            lblHint.Text = "F4: postojeći red je ostao, dodan je NOVI protured. Unesite Konto; Tip je prazan; Enter na Tip-u daje '-' i Analitika 0.";
        }

        /// <summary>
        /// Duplicates a line with every value except Rbr. If the current row is the new-entry row
        /// or missing, the search runs upward from the bottom for the last non-empty line; if none
        /// is found, nothing happens. Focus goes to Duguje for quick change of the amount.
        /// </summary>
        void KopirajStavkuCtrlD()
        {
            if (_status != "N" || grid == null || grid.Rows.Count == 0) return;

            DataGridViewRow source = grid.CurrentRow;
            if (source == null || source.IsNewRow)
            {
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                {
                    if (!grid.Rows[i].IsNewRow && !PrazanRed(grid.Rows[i]))
                    {
                        source = grid.Rows[i];
                        break;
                    }
                }
            }

            if (source == null || source.IsNewRow || PrazanRed(source)) return;

            int newIndex = grid.Rows.Add();
            var target = grid.Rows[newIndex];
            string[] cols = new[]
            {
                "Konto", "NazivKonta", "Tip", "Analitika", "NazivAnal",
                "Duguje", "Potrazuje", "DatumDok", "BrojDok", "Opis", "Valuta"
            };
            foreach (string kol in cols)
                target.Cells[kol].Value = source.Cells[kol].Value;

            AzurirajRbr();
            AzurirajSaldo();
            _dirty = true;
            FokusCelijuZaEdit(target, "Duguje");
            lblHint.Text = "Ctrl+D: stavka kopirana. Iznos Duguje je označen za direktnu izmjenu.";
        }
            /// <summary>
            /// Deletes the current line of a draft. The new-entry row cannot be removed from a
            /// DataGridView, so its editable cells are reset instead. After a real removal, the
            /// cursor lands on the same index, or on the last row when the removed line was at the
            /// end.
            /// </summary>
            void BrisiTrenutniRed()
        {
            if (_status != "N" || grid == null || grid.CurrentRow == null) return;
            SakrijPrijedloge();
            int index = grid.CurrentRow.Index;
            try { ZavrsiAktivnuCeliju(); } catch { }
            // Committing the cell can change the rows, so the index is checked again before use.
            if (index < 0 || index >= grid.Rows.Count) return;

            var row = grid.Rows[index];
            // Novi red se ne briše, samo se očisti.
            if (row.IsNewRow)
            {
                foreach (DataGridViewCell c in row.Cells)
                    if (!c.ReadOnly) c.Value = null;
                row.Cells["Tip"].Value = "";
                row.Cells["Analitika"].Value = 0;
                row.Cells["Duguje"].Value = 0m;
                row.Cells["Potrazuje"].Value = 0m;
                return;
            }

            grid.Rows.RemoveAt(index);
            AzurirajRbr();
            AzurirajSaldo();
            _dirty = true;
            if (grid.Rows.Count > 0)
            {
                int newIndex = Math.Min(index, grid.Rows.Count - 1);
                if (newIndex >= 0)
                    grid.CurrentCell = grid.Rows[newIndex].Cells["Konto"];
            }
        }

        /// <summary>
        /// Remembers the account before editing starts, trimmed, so that Grid_CellEndEdit can tell
        /// a real change from re-entering the same code.
        /// </summary>
        void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name == "Konto")
                _kontoPrijeEdita = grid.Rows[e.RowIndex].Cells["Konto"].Value?.ToString()?.Trim() ?? "";
        }

        /// <summary>
        /// Checks an amount editor's text before EndEdit, because a rejected value must keep the
        /// cell open; EndEdit also raises CellValidating, which runs the same check. Returns false
        /// when the cell stays in edit mode.
        /// </summary>
        bool PotvrdiAktivnuCeliju()
        {
            if (grid.IsCurrentCellInEditMode && grid.CurrentCell != null)
            {
                if (!IznosCelijeIspravan(grid.CurrentCell.ColumnIndex, grid.EditingControl?.Text))
                    return false;
            }
            return grid.EndEdit();
        }

        /// <summary>
        /// Other columns and blank amounts pass; blank later counts as zero in TryDec. Otherwise
        /// the shared decimal parser decides, and the hint for a bad amount is written into the
        /// status label.
        /// </summary>
        bool IznosCelijeIspravan(int columnIndex, string input)
        {
            if (columnIndex < 0 || (grid.Columns[columnIndex].Name != "Duguje" && grid.Columns[columnIndex].Name != "Potrazuje")) return true;
            if (string.IsNullOrWhiteSpace(input)) return true;
            if (talriNix.Shared.Numbers.DecimalInput.TryParse(input, out _)) return true;
            lblStatus.Text = "Unesite ispravan iznos. Primjer: 702,20.";
            return false;
        }

        /// <summary>
        /// Cancelling keeps the user in the amount cell until the text parses.
        /// </summary>
        void Grid_ValidateAmount(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            if (!IznosCelijeIspravan(e.ColumnIndex, e.FormattedValue?.ToString()))
                e.Cancel = true;
        }

        /// <summary>
        /// Normalises the cell just left and then re-totals. A changed account clears analytics and
        /// reloads the account name; type or analytics changes reload the partner name. A nonzero
        /// amount clears the opposite side: entering Duguje 50 on a line with Potrazuje 50 leaves
        /// Potrazuje 0. Date cells that do not parse are reset to the order date.
        /// </summary>
        void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            SakrijPrijedloge();
            if (e.RowIndex < 0) return;
            var row = grid.Rows[e.RowIndex];
            string colName = grid.Columns[e.ColumnIndex].Name;
            if (colName == "Konto")
            {
                string novoKonto = row.Cells["Konto"].Value?.ToString()?.Trim() ?? "";
                if (!string.Equals(_kontoPrijeEdita, novoKonto, StringComparison.OrdinalIgnoreCase))
                {
                    row.Cells["Tip"].Value = "";
                    row.Cells["Analitika"].Value = 0;
                    row.Cells["NazivAnal"].Value = "";
                }
                ValidirajKonto(row, false);
            }
            else if (colName == "Analitika" || colName == "Tip")
            {
                ValidirajAnalitiku(row, false);
            }
            else if (colName == "Duguje")
            {
                decimal v = Dec(row.Cells["Duguje"].Value);
                // The cell is rewritten as a decimal so the N2 format applies and blank text
                // becomes 0.
                row.Cells["Duguje"].Value = v;
                if (v != 0) row.Cells["Potrazuje"].Value = 0m;
            }
            else if (colName == "Potrazuje")
            {
                decimal v = Dec(row.Cells["Potrazuje"].Value);
                row.Cells["Potrazuje"].Value = v;
                if (v != 0) row.Cells["Duguje"].Value = 0m;
            }
            else if (colName == "DatumDok")
            {
                string s = row.Cells["DatumDok"].Value?.ToString();
                if (!string.IsNullOrWhiteSpace(s) && !DateTime.TryParse(s, out _))
                {
                    MessageBox.Show("Datum dokumenta nije ispravan. Primjer: 28.08.2026");
                    row.Cells["DatumDok"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
                }
            }
            else if (colName == "Valuta")
            {
                string s = row.Cells["Valuta"].Value?.ToString();
                if (!string.IsNullOrWhiteSpace(s) && !DateTime.TryParse(s, out _))
                {
                    MessageBox.Show("Datum valute nije ispravan. Primjer: 28.08.2026");
                    row.Cells["Valuta"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
                }
            }
            AzurirajSaldo();
            _dirty = true;
        }

        /// <summary>
        /// Overload that starts from the current cell.
        /// </summary>
        void PomjeriSljedecuCeliju()
        {
            int currentRow = grid.CurrentCell != null ? grid.CurrentCell.RowIndex : -1;
            string currentCol = grid.CurrentCell != null ? grid.CurrentCell.OwningColumn.Name : "";
            PomjeriSljedecuCeliju(currentRow, currentCol);
        }

        /// <summary>
        /// Chooses the next cell in entry order: Konto, Tip, Analitika, amounts, dates, document,
        /// description, due date. A Tip that is empty or "-" skips Analitika. After Valuta, or from
        /// any other column, entry goes to Konto on the next row, adding one if needed. The next
        /// row gets default dates, zero amounts and empty analytics before it is focused.
        /// </summary>
        void PomjeriSljedecuCeliju(int red, string kolona)
        {
            if (grid == null || red < 0) return;
            string nextCol = "Konto";
            int nextRow = red;

            if (kolona == "Konto")
            {
                nextCol = "Tip";
            }
            else if (kolona == "Tip")
            {
                string tipValue = grid.Rows[red].Cells["Tip"].Value?.ToString()?.Trim() ?? "";
                nextCol = (string.IsNullOrWhiteSpace(tipValue) || tipValue == "-") ? "Duguje" : "Analitika";
            }
            else if (kolona == "Analitika")
            {
                nextCol = "Duguje";
            }
            else if (kolona == "Duguje")
            {
                nextCol = "Potrazuje";
            }
            else if (kolona == "Potrazuje")
            {
                nextCol = "DatumDok";
            }
            else if (kolona == "DatumDok")
            {
                nextCol = "BrojDok";
            }
            else if (kolona == "BrojDok")
            {
                nextCol = "Opis";
            }
            else if (kolona == "Opis")
            {
                nextCol = "Valuta";
            }
            else
            {
                nextRow = red + 1;
                nextCol = "Konto";
                // Rows.Add returns the index of the row it added, which becomes the next row.
                if (nextRow >= grid.Rows.Count)
                    nextRow = grid.Rows.Add();
                if (red >= 0 && red < grid.Rows.Count && nextRow >= 0 && nextRow < grid.Rows.Count)
                {
                    var src = grid.Rows[red];
                    var dst = grid.Rows[nextRow];
                    // Only an empty next row reached from a real line inherits the date, document,
                    // description and due date; a row that already has data is left unchanged.
                    if (!src.IsNewRow && PrazanRed(dst))
                    {
                        dst.Cells["DatumDok"].Value = src.Cells["DatumDok"].Value;
                        dst.Cells["BrojDok"].Value = src.Cells["BrojDok"].Value;
                        dst.Cells["Opis"].Value = src.Cells["Opis"].Value;
                        dst.Cells["Valuta"].Value = src.Cells["Valuta"].Value;
                        // New row starts empty; konto/tip/analitika are never carried from the previous row.
                        dst.Cells["Konto"].Value = "";
                        dst.Cells["NazivKonta"].Value = "";
                        dst.Cells["Tip"].Value = "";
                        dst.Cells["Analitika"].Value = 0;
                        dst.Cells["NazivAnal"].Value = "";
                        dst.Cells["Duguje"].Value = 0m;
                        dst.Cells["Potrazuje"].Value = 0m;
                    }
                }
            }

            // Defaults apply to whichever row gets focus, so a row reached for the first time
            // never shows null dates or amounts.
            if (nextRow < 0 || nextRow >= grid.Rows.Count) return;
            var dstRow = grid.Rows[nextRow];
            if (dstRow.Cells["DatumDok"].Value == null || string.IsNullOrWhiteSpace(dstRow.Cells["DatumDok"].Value?.ToString()))
                dstRow.Cells["DatumDok"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
            if (dstRow.Cells["Valuta"].Value == null || string.IsNullOrWhiteSpace(dstRow.Cells["Valuta"].Value?.ToString()))
                dstRow.Cells["Valuta"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
            if (dstRow.Cells["Duguje"].Value == null) dstRow.Cells["Duguje"].Value = 0m;
            if (dstRow.Cells["Potrazuje"].Value == null) dstRow.Cells["Potrazuje"].Value = 0m;
            if (dstRow.Cells["Tip"].Value == null || string.IsNullOrWhiteSpace(dstRow.Cells["Tip"].Value?.ToString()))
                dstRow.Cells["Tip"].Value = "";
            if (dstRow.Cells["Analitika"].Value == null || string.IsNullOrWhiteSpace(dstRow.Cells["Analitika"].Value?.ToString()))
                dstRow.Cells["Analitika"].Value = 0;
            FokusCelijuZaEdit(dstRow, nextCol);

            // Deferred so that the editor exists before its text is selected and the matching
            // suggestions are shown.
            if (nextCol == "Konto" || nextCol == "Tip" || nextCol == "Analitika")
                BeginInvoke(new Action(() =>
                {
                    if (_activeEditor != null)
                    {
                        _activeEditor.SelectAll();
                        PrikaziPrijedloge(_activeEditor.Text);
                    }
                }));
        }

        /// <summary>
        /// Focuses Konto on the empty entry row, reusing the trailing new-entry row when there is
        /// one and adding a row otherwise, and fills in the default dates and zero amounts.
        /// </summary>
        void FokusNovaStavka()
        {
            if (_status != "N") return;
            int index;
            if (grid.Rows.Count == 0 || !grid.Rows[grid.Rows.Count - 1].IsNewRow)
                index = grid.Rows.Add();
            else index = grid.Rows.Count - 1;
            if (index < 0) return;
            var row = grid.Rows[index];
            if (row.Cells["DatumDok"].Value == null)
                row.Cells["DatumDok"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
            if (row.Cells["Valuta"].Value == null)
                row.Cells["Valuta"].Value = dtpDatum.Value.ToString("dd.MM.yyyy");
            if (row.Cells["Duguje"].Value == null)
                row.Cells["Duguje"].Value = 0m;
            if (row.Cells["Potrazuje"].Value == null)
                row.Cells["Potrazuje"].Value = 0m;
            if (row.Cells["Tip"].Value == null || string.IsNullOrWhiteSpace(row.Cells["Tip"].Value?.ToString()))
                row.Cells["Tip"].Value = "";
            if (row.Cells["Analitika"].Value == null || string.IsNullOrWhiteSpace(row.Cells["Analitika"].Value?.ToString()))
                row.Cells["Analitika"].Value = 0;
            FokusCelijuZaEdit(row, "Konto");
        }

        /// <summary>
        /// Makes the cell current, opens its editor and selects its text, then repeats this on a
        /// deferred callback, because focus changes after the current event can move the cell or
        /// cancel editing. Errors are swallowed so that navigation never raises a message.
        /// </summary>
        void FokusCelijuZaEdit(DataGridViewRow row, string kolona)
        {
            if (row == null || !grid.Columns.Contains(kolona)) return;
            try
            {
                grid.CurrentCell = row.Cells[kolona];
                grid.Focus();
                grid.BeginEdit(true);
                OznaciTrenutniEditor();
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Ponovo potvrdi trenutnu ćeliju i aktiviraj edit ako je otkazana.
                        if (grid.CurrentCell == null || grid.CurrentCell.RowIndex != row.Index || grid.CurrentCell.OwningColumn.Name != kolona)
                            grid.CurrentCell = row.Cells[kolona];
                        grid.Focus();
                        if (!grid.IsCurrentCellInEditMode) grid.BeginEdit(true);
                        OznaciTrenutniEditor();
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Focuses the live editing TextBox and selects all of its text, so typing replaces the
        /// value; it falls back to the remembered editor when the grid reports none.
        /// </summary>
        void OznaciTrenutniEditor()
        {
            try
            {
                TextBox tb = grid != null ? grid.EditingControl as TextBox : null;
                if (tb != null)
                {
                    tb.Focus();
                    tb.SelectionStart = 0;
                    tb.SelectionLength = tb.TextLength;
                }
                else if (_activeEditor != null)
                {
                    _activeEditor.Focus();
                    _activeEditor.SelectionStart = 0;
                    _activeEditor.SelectionLength = _activeEditor.TextLength;
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the modal account lookup seeded with the row's account. Choosing one writes it,
        /// clears type and analytics, reloads the name and moves to Tip; cancelling changes
        /// nothing.
        /// </summary>
        void OtvoriKontoLookup()
        {
            if (grid.CurrentRow == null) return;
            using (var f = FrmLookup.ZaKonto(grid.CurrentRow.Cells["Konto"].Value?.ToString() ?? ""))
            {
                if (f.ShowDialog() == DialogResult.OK && f.OdabraniRed != null)
                {
                    grid.CurrentRow.Cells["Konto"].Value = f.OdabraniRed["Konto"].ToString().Trim();
                    grid.CurrentRow.Cells["Tip"].Value = "";
                    grid.CurrentRow.Cells["Analitika"].Value = 0;
                    grid.CurrentRow.Cells["NazivAnal"].Value = "";
                    ValidirajKonto(grid.CurrentRow, false);
                    grid.CurrentCell = grid.CurrentRow.Cells["Tip"];
                    grid.BeginEdit(true);
                }
            }
        }

        /// <summary>
        /// Partner lookup needs a type first; the chosen row supplies both type and code, the name
        /// is reloaded, and entry moves on to Duguje.
        /// </summary>
        void OtvoriAnalLookup()
        {
            if (grid.CurrentRow == null) return;
            string tip = grid.CurrentRow.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
            string sifra = grid.CurrentRow.Cells["Analitika"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(tip))
            {
                MessageBox.Show("Prvo unesite Tip analitike.");
                return;
            }
            using (var f = FrmLookup.ZaKomitenta(tip, sifra))
            {
                if (f.ShowDialog() == DialogResult.OK && f.OdabraniRed != null)
                {
                    grid.CurrentRow.Cells["Tip"].Value = f.OdabraniRed["TIP"].ToString().Trim();
                    grid.CurrentRow.Cells["Analitika"].Value = f.OdabraniRed["SIFRA"].ToString();
                    ValidirajAnalitiku(grid.CurrentRow, false);
                    grid.CurrentCell = grid.CurrentRow.Cells["Duguje"];
                    grid.BeginEdit(true);
                }
            }
        }

        /// <summary>
        /// Returns true only when the account exists, and writes its description into the name
        /// cell. An empty account clears the name; an unknown one writes a not-found marker.
        /// Database errors are swallowed and give false. The stored account is trimmed before
        /// comparing because SnimiNacrt saves accounts padded to 9 characters.
        /// </summary>
        bool ValidirajKonto(DataGridViewRow row, bool otvoriLookupAkoNema)
        {
            string k = row.Cells["Konto"].Value?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(k))
            {
                row.Cells["NazivKonta"].Value = "";
                return false;
            }
            try
            {
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TOP 1 opis,ISNULL(TipAnalitike,'') TipAnalitike FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", P("@k", k));
                if (dt.Rows.Count > 0)
                {
                    row.Cells["NazivKonta"].Value = dt.Rows[0]["opis"].ToString();
                    return true;
                }
                row.Cells["NazivKonta"].Value = "Konto nije pronađen";
                if (otvoriLookupAkoNema) BeginInvoke(new Action(OtvoriKontoLookup));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// An empty or "-" type is valid without a partner and clears the name. Otherwise the code
        /// must be present, parse as an integer and exist for that type; each failure writes its
        /// own marker into the name cell and returns false. A code such as "12a" fails the integer
        /// check before any query runs.
        /// </summary>
        bool ValidirajAnalitiku(DataGridViewRow row, bool otvoriLookupAkoNema)
        {
            string tip = row.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
            string sifra = row.Cells["Analitika"].Value?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(tip) || tip == "-")
            {
                row.Cells["NazivAnal"].Value = "";
                return true;
            }
            if (string.IsNullOrWhiteSpace(sifra))
            {
                row.Cells["NazivAnal"].Value = "Analitika nije odabrana";
                return false;
            }
            int sif;
            if (!int.TryParse(sifra, out sif))
            {
                row.Cells["NazivAnal"].Value = "Neispravna šifra";
                return false;
            }
            try
            {
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TOP 1 LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) N FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                    P("@t", tip), P("@s", sif));
                if (dt.Rows.Count > 0)
                {
                    row.Cells["NazivAnal"].Value = dt.Rows[0]["N"].ToString();
                    return true;
                }
                row.Cells["NazivAnal"].Value = "Analitika nije pronađena";
                if (otvoriLookupAkoNema) BeginInvoke(new Action(OtvoriAnalLookup));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Numbers the lines from 1 in grid order, skipping the new-entry row; empty lines get a
        /// number too.
        /// </summary>
        void AzurirajRbr()
        {
            int r = 1;
            foreach (DataGridViewRow row in grid.Rows)
                if (!row.IsNewRow) row.Cells["Rbr"].Value = r++;
        }

        /// <summary>
        /// Sums both sides over every line except the new-entry row and shows the difference. It
        /// counts as balanced below 0.01: Duguje 100.00 against Potrazuje 99.995 is green. Posting
        /// is enabled only for a saved draft that balances and has at least one non-empty line.
        /// </summary>
        void AzurirajSaldo()
        {
            decimal du = 0, po = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                du += Dec(row.Cells["Duguje"].Value);
                po += Dec(row.Cells["Potrazuje"].Value);
            }
            decimal razlika = du - po;
            lblDuguje.Text = "DUGUJE   " + du.ToString("N2");
            lblPotrazuje.Text = "POTRAŽUJE   " + po.ToString("N2");
            lblRazlika.Text = "RAZLIKA   " + razlika.ToString("N2");
            lblRazlika.ForeColor = Math.Abs(razlika) < 0.01m ? Green : Red;
            if (btnKnjizi != null)
                btnKnjizi.Enabled = (_status == "N" && _brNal > 0 && Math.Abs(razlika) < 0.01m && BrojStavki() > 0);
        }

        /// <summary>
        /// Counts the lines that would be saved, that is, lines that are neither the new-entry row
        /// nor empty by PrazanRed.
        /// </summary>
        int BrojStavki()
        {
            int c = 0;
            foreach (DataGridViewRow r in grid.Rows)
                if (!r.IsNewRow && !PrazanRed(r)) c++;
            return c;
        }

        /// <summary>
        /// A line is empty when it has no account and both amounts are zero, even if its
        /// description or dates are filled; saving, checking, counting and printing skip such
        /// lines.
        /// </summary>
        bool PrazanRed(DataGridViewRow r)
        {
            return string.IsNullOrWhiteSpace(r.Cells["Konto"].Value?.ToString())
                && Dec(r.Cells["Duguje"].Value) == 0m
                && Dec(r.Cells["Potrazuje"].Value) == 0m;
        }

        void OcistiGreskeUGridu()
        {
            foreach (DataGridViewRow r in grid.Rows)
                foreach (DataGridViewCell cell in r.Cells)
                    cell.Style.BackColor = Color.Empty;
        }

        /// <summary>
        /// Always returns false so that a check can end with "return GreskaCelije(...)". It puts
        /// the message into the out value, tints the cell and opens it for editing when it is
        /// writable.
        /// </summary>
        bool GreskaCelije(DataGridViewRow row, string kolona, string poruka, out string greska)
        {
            greska = poruka;
            try
            {
                var cell = row.Cells[kolona];
                cell.Style.BackColor = Color.MistyRose;
                grid.CurrentCell = cell;
                grid.Focus();
                if (!cell.ReadOnly)
                {
                    grid.BeginEdit(true);
                    BeginInvoke(new Action(OznaciTrenutniEditor));
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Stops at the first bad line and reports it by its position among non-empty lines, which
        /// matches the rbr SnimiNacrt will assign. In order, it checks the account exists, both
        /// amounts parse, exactly one side is nonzero, the analytics is valid, the document date
        /// parses and falls in the order date's year, and the due date, which may be blank, parses.
        /// An order without lines fails.
        /// </summary>
        bool ProvjeriStavke(out string greska)
        {
            greska = "";
            OcistiGreskeUGridu();
            int stv = 0;
            int godina = dtpDatum.Value.Year;
            foreach (DataGridViewRow r in grid.Rows)
            {
                if (r.IsNewRow || PrazanRed(r)) continue;
                stv++;
                if (string.IsNullOrWhiteSpace(r.Cells["Konto"].Value?.ToString()))
                    return GreskaCelije(r, "Konto", string.Format("Stavka {0}: konto nije unesen.", stv), out greska);
                // Each line runs a database lookup, so validating a long order makes one query per
                // line for accounts and another for analytics.
                if (!ValidirajKonto(r, false))
                    return GreskaCelije(r, "Konto", string.Format("Stavka {0}: konto nije pronađen.", stv), out greska);

                decimal du;
                decimal po;
                if (!TryDec(r.Cells["Duguje"].Value, out du))
                    return GreskaCelije(r, "Duguje", string.Format("Stavka {0}: iznos Duguje nije ispravan.", stv), out greska);
                if (!TryDec(r.Cells["Potrazuje"].Value, out po))
                    return GreskaCelije(r, "Potrazuje", string.Format("Stavka {0}: iznos Potražuje nije ispravan.", stv), out greska);
                if (du == 0 && po == 0)
                    return GreskaCelije(r, "Duguje", string.Format("Stavka {0}: unesite Duguje ili Potražuje.", stv), out greska);
                if (du != 0 && po != 0)
                    return GreskaCelije(r, "Potrazuje", string.Format("Stavka {0}: ne mogu istovremeno biti popunjeni Duguje i Potražuje.", stv), out greska);

                string tip = r.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
                // An empty type means no analytics, as elsewhere in the form.
                if (string.IsNullOrWhiteSpace(tip)) tip = "-";
                string sif = r.Cells["Analitika"].Value?.ToString()?.Trim() ?? "";
                if (tip != "-" && sif == "")
                    return GreskaCelije(r, "Analitika", string.Format("Stavka {0}: za tip analitike '{1}' mora biti odabrana analitika.", stv, tip), out greska);
                if (!ValidirajAnalitiku(r, false))
                    return GreskaCelije(r, "Analitika", string.Format("Stavka {0}: analitika nije ispravna.", stv), out greska);

                DateTime datDok;
                if (!DateTime.TryParse(r.Cells["DatumDok"].Value?.ToString(), out datDok))
                    return GreskaCelije(r, "DatumDok", string.Format("Stavka {0}: datum dokumenta nije ispravan.", stv), out greska);
                // Example: with an order date in one year, a document date in the next year fails
                // here.
                if (datDok.Year != godina)
                    return GreskaCelije(r, "DatumDok", string.Format("Stavka {0}: datum dokumenta nije u poslovnoj godini {1}.", stv, godina), out greska);

                DateTime valuta;
                string valStr = r.Cells["Valuta"].Value?.ToString();
                if (!string.IsNullOrWhiteSpace(valStr) && !DateTime.TryParse(valStr, out valuta))
                    return GreskaCelije(r, "Valuta", string.Format("Stavka {0}: datum valute nije ispravan.", stv), out greska);
            }
            // An order with only empty lines is rejected as well.
            if (stv == 0) { greska = "Nalog nema stavki."; return false; }
            return true;
        }

        /// <summary>
        /// Fills the draft from the AI statement dialog: the header becomes a bank statement and
        /// the grid lines are replaced by the dialog's rows. Existing lines are replaced only after
        /// confirmation, and nothing changes if the dialog is cancelled or has no result.
        /// </summary>
        void UveziAiIzvod()
        {
            if (_status != "N")
            {
                MessageBox.Show("AI izvod se može prenijeti samo u NACRT naloga.", "AI izvod", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool imaStavki = false;
            foreach (DataGridViewRow r in grid.Rows)
                if (!r.IsNewRow && !PrazanRed(r)) { imaStavki = true; break; }
            if (imaStavki && MessageBox.Show("GRID već ima stavke. AI izvod će ZAMIJENITI postojeće stavke u ovom nacrtu.\n\nNastaviti?", "AI izvod", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            using (var f = new FrmAiIzvod())
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Rezultat == null) return;
                var it = f.Rezultat;
                _ucitavanje = true;
                try
                {
                    cmbTip.Text = "IZV";
                    dtpDatum.Value = it.DatumIzvoda;
                    txtOpis.Text = "IZVOD BANKE" + (string.IsNullOrWhiteSpace(it.BrojIzvoda) ? "" : " BR. " + it.BrojIzvoda);
                    var napomene = new List<string>();
                    if (!string.IsNullOrWhiteSpace(it.Banka)) napomene.Add("Banka: " + it.Banka);
                    if (!string.IsNullOrWhiteSpace(it.RacunFirme)) napomene.Add("Račun: " + it.RacunFirme);
                    if (!string.IsNullOrWhiteSpace(it.Napomene)) napomene.Add("AI: " + it.Napomene);
                    // The notes are joined with two spaces, and empty parts are left out.
                    txtNapomena.Text = string.Join("  ", napomene);
                    grid.Rows.Clear();
                    // AI rows carry no pairing, so bank links from an earlier transfer are dropped
                    // along with the old lines.
                    _platniPrometVeze.Clear();
                    foreach (var s in it.Redovi)
                    {
                        int idx = grid.Rows.Add();
                        var r = grid.Rows[idx];
                        r.Cells["Konto"].Value = s.Konto;
                        r.Cells["NazivKonta"].Value = NazivKontaZa(s.Konto);
                        r.Cells["Tip"].Value = string.IsNullOrWhiteSpace(s.Tip) ? "-" : s.Tip;
                        r.Cells["Analitika"].Value = s.Analitika;
                        r.Cells["NazivAnal"].Value = s.NazivAnalitike ?? "";
                        r.Cells["Duguje"].Value = s.Duguje;
                        r.Cells["Potrazuje"].Value = s.Potrazuje;
                        r.Cells["DatumDok"].Value = s.DatumDok.ToString("dd.MM.yyyy");
                        r.Cells["BrojDok"].Value = s.BrojDok ?? "";
                        r.Cells["Opis"].Value = s.Opis ?? "";
                        r.Cells["Valuta"].Value = s.Valuta.ToString("dd.MM.yyyy");
                    }
                    AzurirajRbr(); AzurirajSaldo();
                }
                finally { _ucitavanje = false; }
                // Set after _ucitavanje is lowered because the import is an unsaved change.
                _dirty = true;
                lblHint.Text = "🤖 AI izvod je prenesen u GRID. Provjerite konto/analitiku (F2/F3), pa Snimi nacrt ili Knjiži.";
                BeginInvoke(new Action(() => { try { if (grid.Rows.Count > 0 && !grid.Rows[0].IsNewRow) FokusCelijuZaEdit(grid.Rows[0], "Konto"); } catch { } }));
            }
        }

        /// <summary>
        /// Entry point for the payment module: it takes a copy of the rows so that later changes by
        /// the caller do not affect them. They are applied at once only when this is a visible
        /// new-order form; otherwise OnLoadForm applies them when the form loads. A null table
        /// throws ArgumentNullException.
        /// </summary>
        public void UcitajIzPlatnogPrometa(DataTable spojene, string kontoBanke, DateTime datumIzvoda)
        {
            if (spojene == null) throw new ArgumentNullException("spojene");
            _pendingPlatniPromet = spojene.Copy();
            _pendingKontoBanke = (kontoBanke ?? "").Trim();
            _pendingDatumIzvoda = datumIzvoda.Date;
            if (IsHandleCreated && Visible && !_otvoriBrNal.HasValue) PrimijeniPlatniPrometPrenos();
        }

        /// <summary>
        /// Turns each statement row with a nonzero amount into a line on its ledger account, then
        /// adds one bank line per direction so that the order balances. Incoming payments credit
        /// the partner line and are summed into a bank debit; outgoing ones do the reverse.
        /// Incoming 100 and 50 and outgoing 30 give partner lines Potrazuje 100, Potrazuje 50 and
        /// Duguje 30, plus bank lines Duguje 150 and Potrazuje 30, so both sides total 180.
        /// </summary>
        void PrimijeniPlatniPrometPrenos()
        {
            if (_pendingPlatniPromet == null || _pendingPlatniPromet.Rows.Count == 0) return;
            _ucitavanje = true;
            try
            {
                cmbTip.Text = "IZV";
                dtpDatum.Value = _pendingDatumIzvoda;
                txtOpis.Text = "IZVOD BANKE / PLATNI PROMET " + _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                txtNapomena.Text = "Preneseno iz modula Platni promet. Konto banke: " + _pendingKontoBanke;
                grid.Rows.Clear();
                _platniPrometVeze.Clear();
                decimal dan = 0m, odl = 0m;
                int broj = 0;
                int direktnih = 0;
                foreach (DataRow r in _pendingPlatniPromet.Rows)
                {
                    // The sign of the statement amount is ignored; direction comes from Ostatak or
                    // Smjer below.
                    decimal iznos = Math.Abs(Convert.ToDecimal(r["IzvodIznos"]));
                    if (iznos <= 0m) continue;
                    // A missing or null pairing flag counts as paired, and a paired row must then
                    // carry BrGk.
                    bool jeSpareno = r.Table.Columns.Contains("IsSpareno") && r["IsSpareno"] != DBNull.Value
                        ? Convert.ToBoolean(r["IsSpareno"])
                        : true;

                    int brNalIzvor = 0;
                    int rbrIzvor = 0;
                    decimal ostatakSparivanja = r.Table.Columns.Contains("Ostatak") && r["Ostatak"] != DBNull.Value
                        ? Convert.ToDecimal(r["Ostatak"])
                        : 0m;
                    string konto = Convert.ToString(r["KontoGk"]).Trim();
                    string komitent = Convert.ToString(r["Komitent"]).Trim();
                    string brDok = Convert.ToString(r["BrDok"]).Trim();
                    string opis = Convert.ToString(r["IzvodOpis"]).Trim();
                    string tipAnalitikeGk = "-";
                    int analitikaGk = 0;
                    string nazivAnal = komitent;
                    bool uplata;

                    if (jeSpareno)
                    {
                        brNalIzvor = Convert.ToInt32(r["BrGk"]);
                        // Without an Rbr_GK column the first line of the source order is assumed.
                        rbrIzvor = r.Table.Columns.Contains("Rbr_GK") ? Convert.ToInt32(r["Rbr_GK"]) : 1;

                        // Analitika se preuzima sa sparene stavke glavne knjige.
                        try
                        {
                            DataTable stavkaBanke = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT TOP 1 ISNULL(TipAnalitike,'-') TipAnalitike, ISNULL(analitika,0) analitika,
       ISNULL(LTRIM(RTRIM(ISNULL(k.NAZ1,'')+' '+ISNULL(k.NAZ2,''))),'') NazivAnal
FROM dbo.GlavnaKnjiga g
LEFT JOIN dbo.Komitenti k ON k.TIP=g.TipAnalitike AND k.SIFRA=g.analitika
WHERE g.brnal=@b AND g.rbr=@r",
                                P("@b", brNalIzvor), P("@r", rbrIzvor));
                            // If the lookup fails or finds nothing, the line keeps "-" with
                            // analytics 0 and the partner name from the statement row.
                            if (stavkaBanke.Rows.Count > 0)
                            {
                                tipAnalitikeGk = Convert.ToString(stavkaBanke.Rows[0]["TipAnalitike"]).Trim();
                                if (string.IsNullOrWhiteSpace(tipAnalitikeGk)) tipAnalitikeGk = "-";
                                analitikaGk = Convert.ToInt32(stavkaBanke.Rows[0]["analitika"]);
                                string naziv = Convert.ToString(stavkaBanke.Rows[0]["NazivAnal"]).Trim();
                                if (!string.IsNullOrWhiteSpace(naziv)) nazivAnal = naziv;
                            }
                        }
                        catch { }

                        // For a paired row, a remaining amount of zero or more is treated as
                        // incoming.
                        uplata = ostatakSparivanja >= 0m;
                        // The amount recorded here is what Knjizi later adds to the paid amount of
                        // the source line.
                        _platniPrometVeze.Add(new PlatniPrometVeza { IzvorBrNal = brNalIzvor, IzvorRbr = rbrIzvor, Iznos = iznos });
                        broj++;
                    }
                    else
                    {
                        // Direktan izvodni red nema vezu sa sparenom stavkom.
                        if (r.Table.Columns.Contains("TipAnalitike"))
                            tipAnalitikeGk = Convert.ToString(r["TipAnalitike"]).Trim();
                        if (string.IsNullOrWhiteSpace(tipAnalitikeGk)) tipAnalitikeGk = "-";
                        if (r.Table.Columns.Contains("AnalitikaDirekt") && r["AnalitikaDirekt"] != DBNull.Value)
                            analitikaGk = Convert.ToInt32(r["AnalitikaDirekt"]);
                        if (r.Table.Columns.Contains("NazivAnalDirekt"))
                        {
                            string naz = Convert.ToString(r["NazivAnalDirekt"]).Trim();
                            if (!string.IsNullOrWhiteSpace(naz)) nazivAnal = naz;
                        }

                        string smjer = r.Table.Columns.Contains("Smjer")
                            ? Convert.ToString(r["Smjer"]).Trim().ToUpperInvariant()
                            : "";
                        // "U" marks incoming; with no direction given, the sign of Ostatak
                        // decides, as for paired rows.
                        uplata = smjer == "U" || (string.IsNullOrWhiteSpace(smjer) && ostatakSparivanja >= 0m);
                        direktnih++;
                    }

                    int i = grid.Rows.Add();
                    var row = grid.Rows[i];
                    row.Cells["Konto"].Value = konto;
                    row.Cells["NazivKonta"].Value = NazivKontaZa(konto);
                    row.Cells["Tip"].Value = tipAnalitikeGk;
                    row.Cells["Analitika"].Value = analitikaGk;
                    row.Cells["NazivAnal"].Value = nazivAnal;

                    row.Cells["Duguje"].Value = uplata ? 0m : iznos;
                    row.Cells["Potrazuje"].Value = uplata ? iznos : 0m;
                    row.Cells["DatumDok"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                    row.Cells["BrojDok"].Value = string.IsNullOrWhiteSpace(brDok) ? "IZV" : brDok;
                    row.Cells["Opis"].Value = string.IsNullOrWhiteSpace(opis) ? "Platni promet " + komitent : opis;
                    row.Cells["Valuta"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");

                    if (uplata) dan += iznos; else odl += iznos;
                }

                // The bank lines are added only for directions that had rows, so a statement with
                // only incoming payments gets a single bank line.
                if (dan != 0m)
                {
                    int i = grid.Rows.Add();
                    var row = grid.Rows[i];
                    row.Cells["Konto"].Value = _pendingKontoBanke;
                    row.Cells["NazivKonta"].Value = NazivKontaZa(_pendingKontoBanke);
                    row.Cells["Tip"].Value = "-";
                    row.Cells["Analitika"].Value = 0;
                    row.Cells["NazivAnal"].Value = "";
                    row.Cells["Duguje"].Value = dan;
                    row.Cells["Potrazuje"].Value = 0m;
                    row.Cells["DatumDok"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                    // The document number is "IZV-" followed by the statement date as year, month
                    // and day digits.
                    row.Cells["BrojDok"].Value = "IZV-" + _pendingDatumIzvoda.ToString("yyyyMMdd");
                    row.Cells["Opis"].Value = "Zbir uplata po bankovnom izvodu";
                    row.Cells["Valuta"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                }
                if (odl != 0m)
                {
                    int i = grid.Rows.Add();
                    var row = grid.Rows[i];
                    row.Cells["Konto"].Value = _pendingKontoBanke;
                    row.Cells["NazivKonta"].Value = NazivKontaZa(_pendingKontoBanke);
                    row.Cells["Tip"].Value = "-";
                    row.Cells["Analitika"].Value = 0;
                    row.Cells["NazivAnal"].Value = "";
                    row.Cells["Duguje"].Value = 0m;
                    row.Cells["Potrazuje"].Value = odl;
                    row.Cells["DatumDok"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                    row.Cells["BrojDok"].Value = "IZV-" + _pendingDatumIzvoda.ToString("yyyyMMdd");
                    row.Cells["Opis"].Value = "Zbir isplata po bankovnom izvodu";
                    row.Cells["Valuta"].Value = _pendingDatumIzvoda.ToString("dd.MM.yyyy");
                }

                AzurirajRbr(); AzurirajSaldo(); _dirty = true;
                lblHint.Text = "💳 Platni promet: " + broj + " sparenih + " + direktnih + " direktnih stavki. Provjerite F2/F3, zatim Snimi nacrt i Knjiži. Samo sparene stavke zatvaraju otvorene račune.";
                // Cleared so that the same transfer is not applied a second time.
                _pendingPlatniPromet = null;
            }
            finally { _ucitavanje = false; }
        }

        /// <summary>
        /// Creates the link table and its index inside the caller's transaction when the table is
        /// missing; links start unprocessed, with OBRADJENO 0.
        /// </summary>
        static void OsigurajPlatniPrometVezeTabelu(SqlConnection conn, SqlTransaction tran)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.PlatniPrometNalogVeze','U') IS NULL
BEGIN
    CREATE TABLE dbo.PlatniPrometNalogVeze(
        ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BRNAL_NOVI INT NOT NULL,
        IZVOR_BRNAL INT NOT NULL,
        IZVOR_RBR INT NOT NULL,
        IZNOS DECIMAL(18,2) NOT NULL,
        OBRADJENO BIT NOT NULL CONSTRAINT DF_PlatniPrometNalogVeze_Obradjeno DEFAULT(0),
        DATUMKREIRANJA DATETIME NOT NULL CONSTRAINT DF_PlatniPrometNalogVeze_Datum DEFAULT(GETDATE())
    );
    CREATE INDEX IX_PlatniPrometNalogVeze_BRNAL ON dbo.PlatniPrometNalogVeze(BRNAL_NOVI);
END", conn, tran)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces this order's unprocessed links with the in-memory list, while processed links
        /// stay. It must run after _brNal holds the real number, because that number is written as
        /// BRNAL_NOVI.
        /// </summary>
        void SacuvajPlatniPrometVeze(SqlConnection conn, SqlTransaction tran)
        {
            OsigurajPlatniPrometVezeTabelu(conn, tran);
            using (var cmd = new SqlCommand("DELETE FROM dbo.PlatniPrometNalogVeze WHERE BRNAL_NOVI=@b AND OBRADJENO=0", conn, tran))
            {
                cmd.Parameters.Add(P("@b", _brNal));
                cmd.ExecuteNonQuery();
            }
            foreach (var v in _platniPrometVeze)
            using (var cmd = new SqlCommand(@"INSERT INTO dbo.PlatniPrometNalogVeze(BRNAL_NOVI,IZVOR_BRNAL,IZVOR_RBR,IZNOS,OBRADJENO)
VALUES(@b,@ib,@ir,@i,0)", conn, tran))
            {
                cmd.Parameters.Add(P("@b", _brNal));
                cmd.Parameters.Add(P("@ib", v.IzvorBrNal));
                cmd.Parameters.Add(P("@ir", v.IzvorRbr));
                cmd.Parameters.Add(P("@i", v.Iznos));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The OBJECT_ID guard returns no rows when the table does not exist; any error leaves the
        /// list empty.
        /// </summary>
        void UcitajPlatniPrometVeze(int brNal)
        {
            _platniPrometVeze.Clear();
            try
            {
                foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit(@"
IF OBJECT_ID('dbo.PlatniPrometNalogVeze','U') IS NOT NULL
    SELECT IZVOR_BRNAL,IZVOR_RBR,IZNOS FROM dbo.PlatniPrometNalogVeze WHERE BRNAL_NOVI=@b AND OBRADJENO=0 ORDER BY ID", P("@b", brNal)).Rows)
                    _platniPrometVeze.Add(new PlatniPrometVeza { IzvorBrNal = Convert.ToInt32(r["IZVOR_BRNAL"]), IzvorRbr = Convert.ToInt32(r["IZVOR_RBR"]), Iznos = Convert.ToDecimal(r["IZNOS"]) });
            }
            catch { }
        }

        /// <summary>
        /// Returns the account description, or an empty string when the account is missing or the
        /// query fails.
        /// </summary>
        string NazivKontaZa(string konto)
        {
            try
            {
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit("SELECT TOP 1 ISNULL(opis,'') opis FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k", P("@k", (konto ?? "").Trim()));
                return dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["opis"]) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads the declared character length of a column. Non-character columns return null and
        /// max-size columns return -1, and both fall back, as does any error.
        /// </summary>
        static int MaxDuzinaKolone(SqlConnection conn, SqlTransaction tran, string tabela, string kolona, int fallback)
        {
            try
            {
                using (var cmd = new SqlCommand(@"
SELECT CHARACTER_MAXIMUM_LENGTH
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA='dbo' AND TABLE_NAME=@t AND COLUMN_NAME=@c", conn, tran))
                {
                    cmd.Parameters.Add(P("@t", tabela));
                    cmd.Parameters.Add(P("@c", kolona));
                    object o = cmd.ExecuteScalar();
                    if (o == null || o == DBNull.Value) return fallback;
                    int len = Convert.ToInt32(o);
                    return len > 0 ? len : fallback;
                }
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Trims, then cuts to max characters and sets the shared flag only when text was cut. A
        /// 60-character description with max 50 keeps the first 50; max 0 or less never cuts.
        /// </summary>
        static string SkratiZaBazu(string tekst, int max, ref bool skraceno)
        {
            string input = (tekst ?? "").Trim();
            if (max > 0 && input.Length > max)
            {
                skraceno = true;
                return input.Substring(0, max);
            }
            return input;
        }

        /// <summary>
        /// Saves the draft in one transaction after permission, status, cell, description and line
        /// checks. A new order takes the next number and inserts its header; an existing one
        /// updates its header and deletes all its lines. Every non-empty line is then inserted with
        /// rbr from 1, texts cut to the column lengths. On failure everything rolls back, and a new
        /// order gets number -1 again so the next save allocates afresh.
        /// </summary>
        void SnimiNacrt()
        {
            // A new order needs the Create permission and an existing one needs Edit.
            if (!NorneRia.Services.UserAccess.Check(_brNal <= 0 ? "Create" : "Edit")) return;
            if (_status != "N") { MessageBox.Show("Knjižen nalog se ne može mijenjati."); return; }
            if (!PotvrdiAktivnuCeliju()) return;
            if (string.IsNullOrWhiteSpace(txtOpis.Text))
            {
                MessageBox.Show("Unesite opis naloga.");
                txtOpis.Focus();
                return;
            }
            string greska;
            if (!ProvjeriStavke(out greska))
            {
                MessageBox.Show(greska, "Kontrola naloga", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool noviNalog = _brNal <= 0;
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    bool skraceno = false;
                    // Each fallback length is used when the column's length cannot be read.
                    int opisMax = MaxDuzinaKolone(conn, tran, "OpisNaloga", "OPIS", 50);
                    int tipMax = MaxDuzinaKolone(conn, tran, "OpisNaloga", "TIPNAL", 10);
                    int napMax = MaxDuzinaKolone(conn, tran, "OpisNaloga", "NAPOMENA", 255);
                    int brojDokMax = MaxDuzinaKolone(conn, tran, "GlavnaKnjiga", "brojdok", 30);
                    int opisStMax = MaxDuzinaKolone(conn, tran, "GlavnaKnjiga", "opis", 40);
                    int taMax = MaxDuzinaKolone(conn, tran, "GlavnaKnjiga", "TipAnalitike", 1);

                    string opis = SkratiZaBazu(txtOpis.Text, opisMax, ref skraceno);
                    string tip = SkratiZaBazu(cmbTip.Text, tipMax, ref skraceno);
                    string nap = SkratiZaBazu(txtNapomena.Text, napMax, ref skraceno);

                    // Number allocation and the header insert happen inside the same transaction
                    // as the lines.
                    if (_brNal <= 0)
                    {
                        // TABLOCKX drži zaključanom cijelu tabelu dok se broj ne upiše — paralelne
                        // sesije se serijaliziraju i ne mogu dobiti isti broj ni ispreplesti stavke.
                        using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX,HOLDLOCK)", conn, tran))
                            _brNal = Convert.ToInt32(cmd.ExecuteScalar());

                        // The column list comes only from fixed text; every value goes through
                        // parameters, and a new header starts with status 'N'.
                        string cols = "BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC" + (_imaErpKolone ? ",STATUS,KREIRAO,DATUMKREIRANJA" : "");
                        string vals = "@b,@d,@o,@t,@n,0" + (_imaErpKolone ? ",'N',@k,@dk" : "");
                        using (var cmd = new SqlCommand("INSERT INTO dbo.OpisNaloga(" + cols + ") VALUES(" + vals + ")", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b", _brNal));
                            cmd.Parameters.Add(P("@d", dtpDatum.Value.Date));
                            cmd.Parameters.Add(P("@o", opis));
                            cmd.Parameters.Add(P("@t", tip));
                            cmd.Parameters.Add(P("@n", nap));
                            if (_imaErpKolone)
                            {
                                cmd.Parameters.Add(P("@k", AppHelper.AktivniKorisnik()));
                                cmd.Parameters.Add(P("@dk", DateTime.Now));
                            }
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (var cmd = new SqlCommand("UPDATE dbo.OpisNaloga SET DATUM=@d,OPIS=@o,TIPNAL=@t,NAPOMENA=@n,SYNC=0 WHERE BRNAL=@b", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b", _brNal));
                            cmd.Parameters.Add(P("@d", dtpDatum.Value.Date));
                            cmd.Parameters.Add(P("@o", opis));
                            cmd.Parameters.Add(P("@t", tip));
                            cmd.Parameters.Add(P("@n", nap));
                            cmd.ExecuteNonQuery();
                        }
                        // Lines are rewritten in full on every save, so deleted and reordered grid
                        // rows are reflected in the database.
                        using (var cmd = new SqlCommand("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b", _brNal));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // rbr is numbered again here over non-empty lines only, so gaps left by empty
                    // grid rows do not reach the database.
                    int rbr = 1;
                    foreach (DataGridViewRow r in grid.Rows)
                    {
                        if (r.IsNewRow || PrazanRed(r)) continue;
                        string ta = r.Cells["Tip"].Value?.ToString()?.Trim() ?? "-";
                        if (ta.Length == 0) ta = "-";
                        ta = SkratiZaBazu(ta, taMax, ref skraceno);
                        int analitika = 0;
                        // A code that does not parse stores 0.
                        int.TryParse(r.Cells["Analitika"].Value?.ToString(), out analitika);
                        DateTime dokDat = dtpDatum.Value.Date;
                        DateTime.TryParse(r.Cells["DatumDok"].Value?.ToString(), out dokDat);
                        DateTime valuta;
                        if (!DateTime.TryParse(r.Cells["Valuta"].Value?.ToString(), out valuta)) valuta = dtpDatum.Value.Date;
                        using (var cmd = new SqlCommand(@"INSERT INTO dbo.GlavnaKnjiga
(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@b,@r,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v,0,0,1,0)", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b", _brNal));
                            cmd.Parameters.Add(P("@r", rbr++));
                            cmd.Parameters.Add(P("@dn", dokDat));
                            // Accounts are padded to 9 characters; the lookups trim them again
                            // when comparing.
                            cmd.Parameters.Add(P("@k", (r.Cells["Konto"].Value?.ToString() ?? "").Trim().PadRight(9)));
                            cmd.Parameters.Add(P("@ta", ta));
                            cmd.Parameters.Add(P("@a", analitika));
                            cmd.Parameters.Add(P("@d", Dec(r.Cells["Duguje"].Value)));
                            cmd.Parameters.Add(P("@p", Dec(r.Cells["Potrazuje"].Value)));
                            cmd.Parameters.Add(P("@bd", SkratiZaBazu(r.Cells["BrojDok"].Value?.ToString() ?? "", brojDokMax, ref skraceno)));
                            cmd.Parameters.Add(P("@o", SkratiZaBazu(r.Cells["Opis"].Value?.ToString() ?? "", opisStMax, ref skraceno)));
                            cmd.Parameters.Add(P("@v", valuta));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Links are also saved for an existing order with an empty list, so that
                    // removed links are deleted from the table.
                    if (_platniPrometVeze.Count > 0 || !noviNalog) SacuvajPlatniPrometVeze(conn, tran);
                    tran.Commit();

                    txtBrNal.Text = _brNal.ToString();
                    _dirty = false;
                    // Refreshes the buttons now that _brNal is positive, which enables deleting
                    // the draft.
                    PostaviStatus("N");
                    AzurirajRbr();
                    NorneRia.Helpers.AppHelper.UpisRegLog("GRID nalog " + _brNal + " snimljen kao nacrt");
                    lblHint.Text = "✓ Nalog " + _brNal + " je snimljen. Nastavite unos ili knjižite kada je razlika 0,00.";
                    if (skraceno) lblHint.Text += "  ⚠ Neki duži tekstovi su skraćeni na veličinu legacy polja baze.";
                    AzurirajSaldo();
                }
                catch (Exception ex)
                {
                    try { tran.Rollback(); } catch { }
                    if (noviNalog) _brNal = -1;
                    MessageBox.Show("Greška snimanja:\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Posts the draft. It saves first when there are unsaved changes or no number, and stops
        /// if that save did not succeed. After checking the balance, the audit columns and the
        /// user's confirmation, one transaction applies every unprocessed link to its source line
        /// and then sets status 'K' with the user and time. Reloading afterwards locks the form.
        /// </summary>
        void Knjizi()
        {
            if (!NorneRia.Services.UserAccess.Check("Create")) return;
            if (_status != "N" || !PotvrdiAktivnuCeliju()) return;
            if (_dirty || _brNal <= 0) SnimiNacrt();
            // A failed or cancelled save leaves _dirty set or the number at -1, which stops
            // posting here.
            if (_dirty || _brNal <= 0) return;
            AzurirajSaldo();
            decimal du = 0, po = 0;
            // The balance is checked again over all lines; the button state alone is not relied
            // on.
            foreach (DataGridViewRow r in grid.Rows)
                if (!r.IsNewRow) { du += Dec(r.Cells["Duguje"].Value); po += Dec(r.Cells["Potrazuje"].Value); }
            if (Math.Abs(du - po) >= 0.01m) { MessageBox.Show("Nalog nije uravnotežen."); return; }
            // Posting writes STATUS and the posting columns, so it cannot continue unless those
            // columns exist.
            if (!_imaErpKolone)
            {
                try { _imaErpKolone = OsigurajErpKolone(); }
                catch (Exception ex) { MessageBox.Show("Ne mogu automatski nadograditi bazu:\n" + ex.Message); return; }
                if (!_imaErpKolone) { MessageBox.Show("ERP kolone nisu dostupne u tabeli OpisNaloga."); return; }
            }
            if (MessageBox.Show("Proknjižiti i zaključati nalog " + _brNal + "?", "Knjiženje", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using (var conn = DatabaseManager.Instance.GetConnection())
                using (var tran = conn.BeginTransaction())
                {
                    OsigurajPlatniPrometVezeTabelu(conn, tran);
                    // The link rows are locked until commit, so two sessions cannot apply the same
                    // links.
                    using (var cmdP = new SqlCommand(@"
SELECT ID,IZVOR_BRNAL,IZVOR_RBR,IZNOS
FROM dbo.PlatniPrometNalogVeze WITH (UPDLOCK,HOLDLOCK)
WHERE BRNAL_NOVI=@b AND OBRADJENO=0 ORDER BY ID", conn, tran))
                    {
                        cmdP.Parameters.Add(P("@b", _brNal));
                        using (var rdrP = cmdP.ExecuteReader())
                        {
                            var stavke = new List<Tuple<int, int, int, decimal>>();
                            while (rdrP.Read())
                                stavke.Add(Tuple.Create(
                                    Convert.ToInt32(rdrP["ID"]),
                                    Convert.ToInt32(rdrP["IZVOR_BRNAL"]),
                                    Convert.ToInt32(rdrP["IZVOR_RBR"]),
                                    Convert.ToDecimal(rdrP["IZNOS"])));
                            // The reader is closed before further commands run on the same
                            // connection, which allows only one open reader.
                            rdrP.Close();

                            foreach (var v in stavke)
                            {
                                // Adds the linked amount to the source line's paid total, positive
                                // when the source balance (debit minus credit) is zero or more and
                                // negative otherwise, and marks it paid within 0.02. For a source
                                // with Duguje 500 and 200 already paid, a link of 300 gives 500
                                // and paid; a link of 100 gives 300 and partly paid. Then the
                                // first unpaid line of this order with the same account and
                                // analytics and an amount within 0.005 of the link is marked paid.
                                using (var upd = new SqlCommand(@"
DECLARE @saldo DECIMAL(18,2), @staro DECIMAL(18,2), @delta DECIMAL(18,2), @novo DECIMAL(18,2);
SELECT @saldo=ISNULL(duguje,0)-ISNULL(potrazuje,0), @staro=ISNULL(Uplaceno,0)
FROM dbo.GlavnaKnjiga WITH (UPDLOCK,HOLDLOCK)
WHERE brnal=@ib AND rbr=@ir;
SET @delta = CASE WHEN ISNULL(@saldo,0) >= 0 THEN @izn ELSE -@izn END;
SET @novo = ISNULL(@staro,0) + @delta;
UPDATE dbo.GlavnaKnjiga
SET Uplaceno=@novo,
    Placeno=CASE WHEN ABS(ISNULL(@saldo,0)-@novo)<=0.02 THEN 1 ELSE 0 END,
    Placeno_Dio=CASE WHEN ABS(ISNULL(@saldo,0)-@novo)<=0.02 THEN 0 ELSE 1 END,
    Placeno_NE=CASE WHEN ABS(ISNULL(@saldo,0)-@novo)<=0.02 THEN 0 ELSE 1 END
WHERE brnal=@ib AND rbr=@ir;
UPDATE dbo.GlavnaKnjiga SET Uplaceno=ISNULL(duguje,0)-ISNULL(potrazuje,0), Placeno=1, Placeno_Dio=0, Placeno_NE=0
WHERE brnal=@b AND rbr=(SELECT MIN(n.rbr) FROM dbo.GlavnaKnjiga n JOIN dbo.GlavnaKnjiga i ON i.brnal=@ib AND i.rbr=@ir
    AND n.konto=i.konto AND n.TipAnalitike=i.TipAnalitike AND n.analitika=i.analitika
    WHERE n.brnal=@b AND ISNULL(n.Placeno,0)=0 AND ABS(ISNULL(n.duguje,0)+ISNULL(n.potrazuje,0)-@izn)<0.005);", conn, tran))
                                {
                                    upd.Parameters.Add(P("@b", _brNal));
                                    upd.Parameters.Add(P("@izn", v.Item4));
                                    upd.Parameters.Add(P("@ib", v.Item2));
                                    upd.Parameters.Add(P("@ir", v.Item3));
                                    upd.ExecuteNonQuery();
                                }
                                // Each link is marked processed in the same transaction, so a
                                // later save or post leaves it alone.
                                using (var mark = new SqlCommand("UPDATE dbo.PlatniPrometNalogVeze SET OBRADJENO=1 WHERE ID=@id", conn, tran))
                                {
                                    mark.Parameters.Add(P("@id", v.Item1));
                                    mark.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    using (var cmd = new SqlCommand("UPDATE dbo.OpisNaloga SET STATUS='K',KNJIZIOKORISNIK=@k,DATUMKNJIZENJA=@d WHERE BRNAL=@b", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.Parameters.Add(P("@k", NorneRia.Helpers.AppHelper.AktivniKorisnik()));
                        cmd.Parameters.Add(P("@d", DateTime.Now));
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                NorneRia.Helpers.AppHelper.UpisRegLog("GRID nalog " + _brNal + " KNJIŽEN");
                Ucitaj(_brNal);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Reverses a posted order by creating a new posted order that copies every line with
        /// today's date, a "STORNO: " description prefix, swapped amounts and unpaid flags. The two
        /// headers point to each other through STORNOVEZA, and the original becomes 'S'. Any error
        /// rolls back all three steps.
        /// </summary>
        void Storno()
        {
            if (!NorneRia.Services.UserAccess.Check("Storno")) return;
            if (_status != "K" || _brNal <= 0) return;
            if (MessageBox.Show("Kreirati automatski storno naloga " + _brNal + "?", "Storno", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    int novi;
                    // Same exclusive allocation as SnimiNacrt, so the reversal number cannot clash
                    // with a draft being saved.
                    using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX,HOLDLOCK)", conn, tran))
                        novi = Convert.ToInt32(cmd.ExecuteScalar());
                    using (var cmd = new SqlCommand(@"INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC,STATUS,KREIRAO,DATUMKREIRANJA,KNJIZIOKORISNIK,DATUMKNJIZENJA,STORNOVEZA)
VALUES(@nb,@d,@o,@t,'Automatski storno',0,'K',@k,@now,@k,@now,@b)", conn, tran))
                    {
                        cmd.Parameters.Add(P("@nb", novi));
                        cmd.Parameters.Add(P("@d", DateTime.Today));
                        cmd.Parameters.Add(P("@o", "STORNO naloga " + _brNal + " — " + txtOpis.Text));
                        cmd.Parameters.Add(P("@t", cmbTip.Text));
                        cmd.Parameters.Add(P("@k", NorneRia.Helpers.AppHelper.AktivniKorisnik()));
                        cmd.Parameters.Add(P("@now", DateTime.Now));
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SqlCommand(@"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
SELECT @nb,rbr,@d,konto,TipAnalitike,analitika,potrazuje,duguje,brojdok,'STORNO: '+ISNULL(opis,''),valuta,0,0,1,0 FROM dbo.GlavnaKnjiga WHERE brnal=@b", conn, tran))
                    {
                        cmd.Parameters.Add(P("@nb", novi));
                        cmd.Parameters.Add(P("@d", DateTime.Today));
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SqlCommand("UPDATE dbo.OpisNaloga SET STORNOVEZA=@nb,STATUS='S' WHERE BRNAL=@b", conn, tran))
                    {
                        cmd.Parameters.Add(P("@nb", novi));
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                    // Only the status changes on screen; the grid stays read-only because the
                    // status is no longer "N".
                    PostaviStatus("S");
                    MessageBox.Show("Storno je kreiran kao nalog " + novi + ".");
                }
                catch (Exception ex) { try { tran.Rollback(); } catch { } MessageBox.Show("Greška storna:\n" + ex.Message); }
            }
        }

        /// <summary>
        /// Deletes a saved draft together with its lines and its unprocessed links, then starts a
        /// new draft. _dirty is cleared first so that Novi does not ask about the discarded lines.
        /// </summary>
        void BrisiNacrt()
        {
            if (!NorneRia.Services.UserAccess.Check("Edit")) return;
            if (_brNal <= 0 || _status != "N") return;
            if (MessageBox.Show("Obrisati nacrt naloga " + _brNal + " i sve njegove stavke?", "Brisanje", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    using (var cmd = new SqlCommand("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SqlCommand("IF OBJECT_ID('dbo.PlatniPrometNalogVeze','U') IS NOT NULL DELETE FROM dbo.PlatniPrometNalogVeze WHERE BRNAL_NOVI=@b AND OBRADJENO=0", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SqlCommand("DELETE FROM dbo.OpisNaloga WHERE BRNAL=@b", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b", _brNal));
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                    _dirty = false;
                    Novi(true);
                }
                catch (Exception ex)
                {
                    try { tran.Rollback(); } catch { }
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Commits the open cell and previews the order in landscape; an order without non-empty
        /// lines is refused. printRow is shared between pages through the closures and reset at
        /// BeginPrint, so every new rendering starts from the first line.
        /// </summary>
        void PrintPreview()
        {
            if (!PotvrdiAktivnuCeliju()) return;
            if (BrojStavki() == 0)
            {
                MessageBox.Show("Nalog nema stavki za štampu.");
                return;
            }

            int printRow = 0;
            var pd = new PrintDocument();
            pd.DefaultPageSettings.Landscape = true;
            pd.DocumentName = "Finansijski nalog " + (_brNal > 0 ? _brNal.ToString() : "NACRT");

            pd.BeginPrint += (s, e) => { printRow = 0; };
            pd.PrintPage += (s, e) => CrtajNalog(e, ref printRow);

            var preview = new PrintPreviewDialog
            {
                Document = pd,
                WindowState = FormWindowState.Maximized
            };
            preview.Text = "Pregled štampe — nalog " + (_brNal > 0 ? _brNal.ToString() : "NACRT");
            using (preview) preview.ShowDialog();
        }

        /// <summary>
        /// Draws one page: the title and header data, the column captions, and then lines until the
        /// next one would not fit. The column widths add up to 818 units across the page.
        /// </summary>
        void CrtajNalog(PrintPageEventArgs e, ref int printRow)
        {
            Graphics g = e.Graphics;
            Rectangle m = e.MarginBounds;
            float y = m.Top;
            using (var fh = new Font("Segoe UI", 15, FontStyle.Bold))
                g.DrawString("FINANSIJSKI NALOG br. " + (_brNal > 0 ? _brNal.ToString() : "NACRT"), fh, Brushes.Black, m.Left, y);
            y += 30;
            using (var fs = new Font("Segoe UI", 9))
            {
                g.DrawString("Datum: " + dtpDatum.Value.ToString("dd.MM.yyyy") + "    Tip: " + cmbTip.Text + "    Status: " + lblStatus.Text, fs, Brushes.Black, m.Left, y);
                y += 19;
                g.DrawString("Opis: " + txtOpis.Text, fs, Brushes.Black, m.Left, y);
                y += 22;
            }
            string[] cap = { "#", "Konto", "Naziv konta", "Analitika", "Naziv analitike", "Dat.dok.", "Dokument", "Opis", "Valuta", "Duguje", "Potražuje" };
            int[] w = { 26, 54, 115, 54, 110, 62, 75, 110, 60, 76, 76 };
            using (var fh = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (var fc = new Font("Segoe UI", 7.3f))
            {
                float x = m.Left;
                for (int i = 0; i < cap.Length; i++)
                {
                    g.DrawRectangle(Pens.Gray, x, y, w[i], 22);
                    g.DrawString(cap[i], fh, Brushes.Black, new RectangleF(x + 2, y + 3, w[i] - 4, 18));
                    x += w[i];
                }
                y += 22;
                while (printRow < grid.Rows.Count)
                {
                    var r = grid.Rows[printRow++];
                    if (r.IsNewRow || PrazanRed(r)) continue;
                    // 45 units are kept free above the bottom margin for the totals line. The line
                    // that does not fit is stepped back so that it starts the next page.
                    if (y + 22 > m.Bottom - 45) { printRow--; e.HasMorePages = true; return; }
                    // Type and code are joined without a separator, so "-" with 0 prints as "-0".
                    string ana = (r.Cells["Tip"].Value?.ToString() ?? "").Trim() + r.Cells["Analitika"].Value;
                    string[] vals = { r.Cells["Rbr"].Value?.ToString() ?? "", r.Cells["Konto"].Value?.ToString() ?? "", r.Cells["NazivKonta"].Value?.ToString() ?? "", ana,
                                      r.Cells["NazivAnal"].Value?.ToString() ?? "", r.Cells["DatumDok"].Value?.ToString() ?? "", r.Cells["BrojDok"].Value?.ToString() ?? "", r.Cells["Opis"].Value?.ToString() ?? "", r.Cells["Valuta"].Value?.ToString() ?? "",
                                      Dec(r.Cells["Duguje"].Value).ToString("N2"), Dec(r.Cells["Potrazuje"].Value).ToString("N2") };
                    x = m.Left;
                    for (int i = 0; i < vals.Length; i++)
                    {
                        g.DrawRectangle(Pens.LightGray, x, y, w[i], 22);
                        // The last two columns, the amounts, are right-aligned, and long texts end
                        // with an ellipsis instead of wrapping.
                        var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, Alignment = i >= 9 ? StringAlignment.Far : StringAlignment.Near };
                        g.DrawString(vals[i], fc, Brushes.Black, new RectangleF(x + 2, y + 3, w[i] - 4, 17), sf);
                        x += w[i];
                    }
                    y += 22;
                }
                decimal du = 0, po = 0;
                // The totals cover every line of the order, not just the lines on this page.
                foreach (DataGridViewRow r in grid.Rows) if (!r.IsNewRow) { du += Dec(r.Cells["Duguje"].Value); po += Dec(r.Cells["Potrazuje"].Value); }
                y += 8;
                using (var fb = new Font("Segoe UI", 10, FontStyle.Bold)) g.DrawString("UKUPNO DUGUJE: " + du.ToString("N2") + "     POTRAŽUJE: " + po.ToString("N2") + "     RAZLIKA: " + (du - po).ToString("N2"), fb, Brushes.Black, m.Left, y);
                e.HasMorePages = false;
            }
        }

        /// <summary>
        /// Receives keys first because KeyPreview is on: Ctrl+S saves, and Insert opens the entry
        /// row only while the grid itself, not an editor, has focus.
        /// </summary>
        void Frm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.S) { e.SuppressKeyPress = true; SnimiNacrt(); return; }
            if (e.KeyCode == Keys.Insert && grid.Focused) { e.SuppressKeyPress = true; FokusNovaStavka(); }
        }

        /// <summary>
        /// Asks only for a draft with unsaved changes; any answer other than Yes keeps the form
        /// open.
        /// </summary>
        void Frm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_dirty && _status == "N" && MessageBox.Show("Postoje nesnimljene promjene. Zatvoriti bez snimanja?", "Nesnimljeno", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                e.Cancel = true;
        }

        /// <summary>
        /// True when nothing would be lost or when the user agrees to continue.
        /// </summary>
        bool PotvrdiGubitakPromjena()
        {
            return !_dirty || _status != "N" || MessageBox.Show("Postoje nesnimljene promjene. Nastaviti bez snimanja?", "Nesnimljeno", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Adds whichever of the six audit columns are missing and gives every status that is null
        /// or not N, K or S the value 'K', so older orders without a status open as posted. The
        /// changes commit first; the columns are then confirmed with separate queries. Errors roll
        /// back and are rethrown to the caller.
        /// </summary>
        bool OsigurajErpKolone()
        {
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    using (var cmd = new SqlCommand("SELECT OBJECT_ID(N'dbo.OpisNaloga', N'U');", conn, tran))
                    {
                        object oid = cmd.ExecuteScalar();
                        // A missing header table stops the upgrade before any ALTER runs.
                        if (oid == null || oid == DBNull.Value) throw new InvalidOperationException("Tabela dbo.OpisNaloga ne postoji.");
                    }
                    string[] sql = {
"IF COL_LENGTH('dbo.OpisNaloga','STATUS') IS NULL ALTER TABLE dbo.OpisNaloga ADD STATUS CHAR(1) NULL",
"IF COL_LENGTH('dbo.OpisNaloga','KREIRAO') IS NULL ALTER TABLE dbo.OpisNaloga ADD KREIRAO VARCHAR(50) NULL",
"IF COL_LENGTH('dbo.OpisNaloga','DATUMKREIRANJA') IS NULL ALTER TABLE dbo.OpisNaloga ADD DATUMKREIRANJA DATETIME NULL",
"IF COL_LENGTH('dbo.OpisNaloga','KNJIZIOKORISNIK') IS NULL ALTER TABLE dbo.OpisNaloga ADD KNJIZIOKORISNIK VARCHAR(50) NULL",
"IF COL_LENGTH('dbo.OpisNaloga','DATUMKNJIZENJA') IS NULL ALTER TABLE dbo.OpisNaloga ADD DATUMKNJIZENJA DATETIME NULL",
"IF COL_LENGTH('dbo.OpisNaloga','STORNOVEZA') IS NULL ALTER TABLE dbo.OpisNaloga ADD STORNOVEZA INT NULL" };
                    foreach (string q in sql)
                        using (var cmd = new SqlCommand(q, conn, tran)) cmd.ExecuteNonQuery();
                    using (var cmd = new SqlCommand("UPDATE dbo.OpisNaloga SET STATUS='K' WHERE STATUS IS NULL OR STATUS NOT IN ('N','K','S')", conn, tran))
                        cmd.ExecuteNonQuery();
                    tran.Commit();
                    return KolonaPostoji("OpisNaloga", "STATUS") && KolonaPostoji("OpisNaloga", "KREIRAO") && KolonaPostoji("OpisNaloga", "DATUMKREIRANJA") && KolonaPostoji("OpisNaloga", "KNJIZIOKORISNIK") && KolonaPostoji("OpisNaloga", "DATUMKNJIZENJA") && KolonaPostoji("OpisNaloga", "STORNOVEZA");
                }
                catch { try { tran.Rollback(); } catch { } throw; }
            }
        }

        /// <summary>
        /// Queries sys.columns for one column of a dbo table.
        /// </summary>
        bool KolonaPostoji(string tabela, string kolona)
        {
            return DatabaseManager.Instance.IzvrsiUpit("SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@k", P("@t", "dbo." + tabela), P("@k", kolona)).Rows.Count > 0;
        }

        /// <summary>
        /// Any value that does not parse counts as 0m.
        /// </summary>
        static decimal Dec(object v) { decimal d; return TryDec(v, out d) ? d : 0m; }
        /// <summary>
        /// Null, DBNull and blank text count as a valid zero, decimals and doubles are converted
        /// directly, and other text goes to the shared parser.
        /// </summary>
        static bool TryDec(object input, out decimal value)
        {
            if (input is decimal) { value = (decimal)input; return true; }
            if (input is double) { value = (decimal)(double)input; return true; }
            if (input == null || input is DBNull) { value = 0m; return true; }
            string s = input.ToString(); value = 0m;
            return string.IsNullOrWhiteSpace(s) || talriNix.Shared.Numbers.DecimalInput.TryParse(s, out value);
        }
        /// <summary>
        /// Null values become DBNull so that the parameter sends SQL NULL.
        /// </summary>
        static SqlParameter P(string n, object v) { return new SqlParameter(n, v ?? DBNull.Value); }

        /// <summary>
        /// One link from this order to a ledger line it pays, stored in PlatniPrometNalogVeze under
        /// this order's number.
        /// </summary>
        sealed class PlatniPrometVeza
        {
            public int IzvorBrNal { get; set; }
            public int IzvorRbr { get; set; }
            public decimal Iznos { get; set; }
        }

        /// <summary>
        /// One suggestion list item: the code, its name, and Extra, which is filled from the
        /// queries but never shown.
        /// </summary>
        sealed class GridSuggestion
        {
            public string Sifra { get; set; }
            public string Naziv { get; set; }
            public string Extra { get; set; }
            /// <summary>
            /// The ListBox shows the code, then three spaces and the name when there is one.
            /// </summary>
            public override string ToString()
            {
                string desni = string.IsNullOrWhiteSpace(Naziv) ? "" : "   " + Naziv;
                return Sifra + desni;
            }
        }

    }
}
