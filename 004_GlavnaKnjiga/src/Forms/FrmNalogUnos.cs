/*
 * Maintains ledger orders: headers in dbo.OpisNaloga keyed by BRNAL and their numbered lines in
 * dbo.GlavnaKnjiga keyed by brnal and rbr, plus read-only overviews, Excel export and print
 * previews. The top grid lists headers for the date and search filter. Selecting a header sets
 * _aktBrNal, copies it into the header fields and loads its lines into the lower grid, whose
 * selection sets _aktRbr and fills the line editor. _aktBrNal decides whether a header save
 * inserts or updates, and _aktRbr does the same for a line save. The lower grid is shared by the
 * order's lines, the cumulative summary (_dtKumul) and the journal (_dtDnevnik), and export tells
 * them apart by table reference.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;
using ClosedXML.Excel;

namespace NorneRia.Forms
{
    /// <summary>
    /// All state lives in the fields below and is changed only by the form's own event handlers.
    /// </summary>
    public class FrmNalogUnos : Form
    {
        // ===== KONTROLE =====
        private DateTimePicker dtpOd, dtpDo;
        private TextBox txtTraziNalog;
        private DataGridView gridNalozi;
        private TextBox txtBrNal, txtOpisNal, txtNapomena, txtOdDok, txtDoDok;
        private DateTimePicker dtpDatumNal;
        private ComboBox cmbTipNal;
        private DataGridView gridStavke;
        private TextBox txtKonto, txtAnSifra, txtDuguje, txtPotrazuje, txtBrojDok, txtOpisStavke;
        private DateTimePicker dtpValuta;
        private Label lblKontoNaziv, lblAnNaziv, lblSaldo;
        private ComboBox cmbAnTip;
        /// <summary>
        /// Hold the last summary and journal tables. ExportExcel compares gridStavke.DataSource to
        /// them by reference, and PrintKumulativno prints _dtKumul.
        /// </summary>
        private DataTable _dtKumul, _dtDnevnik;
        /// <summary>
        /// Set by UcitajNazivKonta to record whether the last konto lookup matched a row in
        /// dbo.Konta.
        /// </summary>
        private bool _kontoNadjen = false;
        /// <summary>
        /// -1 means no current header or no current line. _aktBrNal &lt;= 0 makes SnimaNalog insert
        /// a header, and _aktRbr &lt;= 0 makes DodajStavku insert a line instead of updating one.
        /// </summary>
        private int _aktBrNal = -1, _aktRbr = -1;
        /// <summary>
        /// Starts as the calendar year. OnLoad replaces it with the database working year when that
        /// falls in 2000–2100, and NoviNalog uses it to pick the default order date.
        /// </summary>
        private int _poslovnaGodina = DateTime.Today.Year;

        // ========================================================
        // KONSTRUKTOR
        // ========================================================
        public FrmNalogUnos()
        {
            Text = "Knjižni nalozi";
            Size = new Size(1300, 860);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 12F);
            BackColor = Color.FromArgb(245, 247, 250);
            // A failure to set the icon is ignored so the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            // Builds every control now; data is loaded later by the Load handler registered at the
            // end of Izgradi.
            Izgradi();
        }

        /// <summary>
        /// Creates the toolbar, filter bar, status strip and a five-row table, wires all events and
        /// registers OnLoad. Every control a handler touches is assigned here before Load can fire.
        /// </summary>
        private void Izgradi()
        {
            // ToolStrip
            var ts = new ToolStrip
            {
                BackColor = Color.White,
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(5),
                RenderMode = ToolStripRenderMode.System
            };
            // TsBtn adds the button to ts and returns it, so Click is wired inline; the header
            // buttons built in IzgradiHeader call the same NoviNalog, SnimaNalog and BrisiNalog.
            TsBtn(ts, "＋ Novi", Color.FromArgb(15, 109, 56), Color.White).Click += (s, e) => NoviNalog();
            TsBtn(ts, "✔ Snimi", Color.FromArgb(24, 95, 165), Color.White).Click += (s, e) => SnimaNalog();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts, "✕ Briši", Color.FromArgb(163, 45, 45), Color.White).Click += (s, e) => BrisiNalog();
            ts.Items.Add(new ToolStripSeparator());
            // Kumulativno and Dnevnik replace the contents of the lower grid; selecting an order
            // in the top grid brings its lines back.
            TsBtn(ts, "∑ Kumulativno", Color.FromArgb(60, 100, 160), Color.White).Click += (s, e) => PrikaziKumulativno();
            TsBtn(ts, "📅 Dnevnik", Color.FromArgb(60, 100, 160), Color.White).Click += (s, e) => DnevnikKnjizenja();
            TsBtn(ts, "⎙ Print", Color.FromArgb(80, 80, 80), Color.White).Click += (s, e) => PrintPreview();
            TsBtn(ts, "⊡ Excel", Color.FromArgb(33, 115, 70), Color.White).Click += (s, e) => ExportExcel();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts, "⊠ Zatvori", Color.FromArgb(60, 60, 60), Color.White).Click += (s, e) => Close();

            // Filter bar
            var pnlF = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 2)
            };
            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100 };
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100 };
            txtTraziNalog = new TextBox { Width = 180 };
            // Any change to either date or to the search text reloads the header list at once.
            dtpOd.ValueChanged += OnPeriodPromijenjen;
            dtpDo.ValueChanged += OnPeriodPromijenjen;
            txtTraziNalog.TextChanged += (s, e) => UcitajNaloge();
            var fl = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            fl.Controls.AddRange(new Control[]
            {
                FL("Od:"), dtpOd,
                FL("  Do:"), dtpDo,
                FL("  Traži:"), txtTraziNalog
            });
            pnlF.Controls.Add(fl);

            // StatusStrip
            var ss = new StatusStrip { BackColor = Color.White };
            ss.Items.Add(new ToolStripStatusLabel("Spreman"));

            // TableLayout: nalozi | header | formStavke | saldo | stavke
            var tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Four fixed-height rows hold the header grid and the editors; the last, percent-sized
            // row gives all remaining height to the lines grid.
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f)); // nalozi
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));  // header
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));  // formStavke
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));  // saldo
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // gridStavke

            // Row 0: Grid nalozi
            gridNalozi = Grid(21);
            // Row selection drives the edit flow: OnNalogSel copies the header into the fields and
            // loads its lines.
            gridNalozi.SelectionChanged += (s, e) => OnNalogSel();
            tlp.Controls.Add(gridNalozi, 0, 0);

            // Row 1: Header forma
            var pnlH = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(235, 241, 252)
            };
            // Draws a 2-pixel accent line along the panel's top edge on each repaint.
            pnlH.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 2F), 0, 0, pnlH.Width, 0);
            IzgradiHeader(pnlH);
            tlp.Controls.Add(pnlH, 0, 1);

            // Row 2: Forma stavke
            var pnlS = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            pnlS.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 2F), 0, 0, pnlS.Width, 0);
                e.Graphics.DrawLine(new Pen(Color.FromArgb(210, 220, 235)), 0, pnlS.Height - 1, pnlS.Width, pnlS.Height - 1);
            };
            IzgradiFormuStavke(pnlS);
            tlp.Controls.Add(pnlS, 0, 2);

            // Row 3: Forma stavke saldo
            var pnlSaldo = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(24, 95, 165),
                Padding = new Padding(5, 2, 5, 0)
            };
            var lblSL = new Label
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Text = "  Stavke naloga"
            };
            lblSaldo = new Label
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                ForeColor = Color.FromArgb(180, 230, 180),
                Font = new Font("Consolas", 8F, FontStyle.Bold)
            };
            pnlSaldo.Controls.Add(lblSaldo);
            pnlSaldo.Controls.Add(lblSL);
            tlp.Controls.Add(pnlSaldo, 0, 3);

            // Row 4: Grid stavke
            gridStavke = Grid(20);
            // Selecting a line copies it into the line editor and sets _aktRbr, so the next save
            // updates that line instead of adding one.
            gridStavke.SelectionChanged += (s, e) => OnStavkaSel();
            tlp.Controls.Add(gridStavke, 0, 4);

            // tlp is added first and docked Fill, so it is laid out after the toolbar, filter
            // panel and status strip and gets only the space they leave; ts, added after pnlF,
            // ends up above it.
            Controls.Add(tlp);
            Controls.Add(pnlF);
            Controls.Add(ts);
            Controls.Add(ss);

            // Data loading waits for Load so OnLoad can set dates and combo contents after every
            // control exists.
            Load += (s, e) => OnLoad();
        }

        /// <summary>
        /// A named handler rather than a lambda, so OnLoad can detach and reattach it.
        /// </summary>
        private void OnPeriodPromijenjen(object sender, EventArgs e) => UcitajNaloge();

        // ========================================================
        // LOAD
        // ========================================================
        private void OnLoad()
        {
            try
            {
                // Working year from the database. Values outside 2000–2100 are ignored and the
                // pickers keep today's date.
                int god = DatabaseManager.Instance.DohvatiRadnuGodinu();
                if (god >= 2000 && god <= 2100)
                {
                    _poslovnaGodina = god;
                    // Both handlers are detached while the two dates change; otherwise setting
                    // dtpOd first would reload with the old dtpDo and then reload again. The
                    // single reload happens at the end of OnLoad.
                    dtpOd.ValueChanged -= OnPeriodPromijenjen;
                    dtpDo.ValueChanged -= OnPeriodPromijenjen;
                    dtpOd.Value = new DateTime(god, 1, 1);
                    dtpDo.Value = new DateTime(god, 12, 31);
                    dtpOd.ValueChanged += OnPeriodPromijenjen;
                    dtpDo.ValueChanged += OnPeriodPromijenjen;
                    // Example: working year 2023 opened during 2025 gives a new-order date of
                    // 01.01.2023; opened during 2023 it gives today.
                    dtpDatumNal.Value = DateTime.Today.Year == god
                        ? DateTime.Today
                        : new DateTime(god, 1, 1);
                }
            }
            catch { }

            // The type combo must be filled before any line is shown, because OnStavkaSel and the
            // lookups match its items by TIP. A failure here is silent and leaves the combo empty.
            try { PuniCmbAnTip(); } catch { }

            // Only the header load reports an error; failures of the year read and the combo fill
            // stay silent.
            try { UcitajNaloge(); }
            catch (Exception ex)
            {
                MessageBox.Show("Greška učitavanja: " + ex.Message);
            }
        }

        // ========================================================
        // IZGRADNJA PANELA
        // ========================================================
        private void IzgradiHeader(Panel p)
        {
            // Zaglavlja
            void Sh(string t, int x)
            {
                // Caption labels sit at y=3 above the edit fields at y=14, each at the x of the
                // field it names.
                p.Controls.Add(new Label
                {
                    Text = t,
                    Location = new Point(x, 3),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 7F),
                    ForeColor = Color.FromArgb(80, 80, 80)
                });
            }
            Sh("Br.", 6); Sh("Datum", 64); Sh("Tip", 168); Sh("Opis", 238); Sh("Napomena", 530);

            // Display only: filled by OnNalogSel, by NoviNalog as a preview, and by SnimaNalog
            // after saving.
            txtBrNal = new TextBox
            {
                Location = new Point(6, 14),
                Width = 52,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 244, 250),
                Font = new Font("Consolas", 9F)
            };

            dtpDatumNal = new DateTimePicker
            {
                Location = new Point(64, 14),
                Width = 85,
                Format = DateTimePickerFormat.Short
            };

            cmbTipNal = new ComboBox
            {
                Location = new Point(168, 14),
                Width = 62,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5F)
            };
            // Fixed list of order types. OnNalogSel selects the stored TIPNAL by exact text, so a
            // stored value not in this list keeps the previous selection.
            cmbTipNal.Items.AddRange(new object[]
            {
                "IZF", "ULF", "IZV", "BLG", "MEM", "ORD", "KOR", "PLT", "POCET"
            });
            // A new order defaults to the first entry; NoviNalog resets to it.
            cmbTipNal.SelectedIndex = 0;

            txtOpisNal = new TextBox
            {
                Location = new Point(238, 14),
                Width = 282,
                Font = new Font("Segoe UI", 8.5F)
            };

            txtNapomena = new TextBox
            {
                Location = new Point(530, 14),
                Width = 240,
                Font = new Font("Segoe UI", 8.5F)
            };

            int y = 14;
            // Buttons sit one pixel above the fields (y - 1) so their 24-pixel height lines up
            // with the text boxes. Btn has already added them to p.
            Btn(p, "✔ Snimi", Color.FromArgb(15, 109, 56), Color.White, 802, y - 1, 110, 24).Click += (s, e) => SnimaNalog();
            Btn(p, "＋ Dodaj", Color.FromArgb(163, 45, 45), Color.White, 918, y - 1, 70, 24).Click += (s, e) => NoviNalog();
            Btn(p, "✕ Briši", Color.FromArgb(100, 100, 100), Color.White, 994, y - 1, 40, 24).Click += (s, e) => BrisiNalog();

            p.Controls.AddRange(new Control[]
            {
                txtBrNal,
                dtpDatumNal,
                cmbTipNal,
                txtOpisNal,
                txtNapomena
            });
        }

        /// <summary>
        /// Builds two rows of line fields, at r=18 and r=50, with an Enter-driven focus chain:
        /// Konto, Tip, Anal. (or D when no type is chosen), D, P (skipped when D is non-zero),
        /// Val., Dok., Opis, where Enter saves the line.
        /// </summary>
        private void IzgradiFormuStavke(Panel p)
        {
            p.Controls.Add(new Label
            {
                Text = "Stavka:",
                Location = new Point(6, 3),
                AutoSize = true,
                ForeColor = Color.FromArgb(24, 95, 165),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold)
            });

            int r = 18;

            // Konto
            SFp(p, "Konto:", 6, r);
            txtKonto = new TextBox
            {
                Location = new Point(48, r),
                Width = 82,
                Font = new Font("Consolas", 9F)
            };
            // Leaving the box resolves the konto name, so a typed konto is checked even without
            // pressing Enter.
            txtKonto.Leave += (s, e) => UcitajNazivKonta();
            txtKonto.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    // Only Return is suppressed, so the single-line box does not process it; Tab
                    // keeps its normal handling.
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    UcitajNazivKonta();
                    // Focus moves to the type combo, which UcitajNazivKonta may just have
                    // preselected from the konto.
                    cmbAnTip.Focus();
                }
            };
            p.Controls.Add(txtKonto);
            var btnLk = BtnL(p, 136, r);
            btnLk.Click += (s, e) =>
            {
                // The lookup opens with an empty filter; the chosen row's Konto is trimmed into
                // the box and resolved again.
                var f = FrmLookup.ZaKonto("");
                if (f.ShowDialog() == DialogResult.OK && f.OdabraniRed != null)
                {
                    txtKonto.Text = f.OdabraniRed["Konto"].ToString().Trim();
                    UcitajNazivKonta();
                }
            };
            lblKontoNaziv = new Label
            {
                Location = new Point(164, r + 1),
                Width = 160,
                AutoSize = false,
                ForeColor = Color.FromArgb(24, 95, 165),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            p.Controls.Add(lblKontoNaziv);

            // Tip analitike
            SFp(p, "Tip:", 334, r);
            cmbAnTip = new ComboBox
            {
                Location = new Point(362, r),
                Width = 185,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5F)
            };
            cmbAnTip.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    // SelectedValue is the TIP column. The blank ' ' entry trims to empty, which
                    // skips the analytic code and goes straight to D.
                    string tip = cmbAnTip.SelectedValue?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(tip))
                        txtDuguje.Focus();
                    else
                    {
                        txtAnSifra.Focus();
                        txtAnSifra.SelectAll();
                    }
                }
            };
            p.Controls.Add(cmbAnTip);

            // Šifra analitike
            SFp(p, "Anal.:", 556, r);
            txtAnSifra = new TextBox
            {
                Location = new Point(592, r),
                Width = 65,
                Font = new Font("Consolas", 9F)
            };
            // Resolves the partner name for the current type and code when focus leaves.
            txtAnSifra.Leave += (s, e) => UcitajNazivAnalitike();
            txtAnSifra.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    UcitajNazivAnalitike();
                    txtDuguje.Focus();
                    txtDuguje.SelectAll();
                }
            };
            p.Controls.Add(txtAnSifra);
            var btnLa = BtnL(p, 663, r);
            btnLa.Click += (s, e) =>
            {
                string tip = cmbAnTip.SelectedValue?.ToString()?.Trim() ?? "";
                // Only a one-character type is passed to the lookup as a filter; an empty type
                // passes null.
                var f = FrmLookup.ZaKomitenta(tip.Length == 1 ? tip : null, "");
                if (f.ShowDialog() == DialogResult.OK && f.OdabraniRed != null)
                {
                    // The returned TIP reselects the matching combo item, so choosing a partner of
                    // another type switches the combo too; with no match the combo stays as it
                    // was.
                    string t = f.OdabraniRed["TIP"].ToString().Trim();
                    foreach (DataRowView it in cmbAnTip.Items)
                    {
                        if (it.Row["TIP"].ToString().Trim() == t)
                        {
                            cmbAnTip.SelectedItem = it;
                            break;
                        }
                    }
                    txtAnSifra.Text = f.OdabraniRed["SIFRA"].ToString();
                    UcitajNazivAnalitike();
                }
            };
            lblAnNaziv = new Label
            {
                Location = new Point(695, r + 1),
                Width = 250,
                AutoSize = false,
                ForeColor = Color.FromArgb(24, 95, 165),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            p.Controls.Add(lblAnNaziv);

            // Second row of fields, 32 pixels below the first.
            r += 32;

            // Duguje/Potrazuje
            SFp(p, "D:", 6, r);
            txtDuguje = new TextBox
            {
                Location = new Point(20, r),
                Width = 88,
                TextAlign = HorizontalAlignment.Right,
                Text = "0.00",
                Font = new Font("Consolas", 9F)
            };
            // Selecting the 0.00 placeholder on focus lets typing replace it.
            txtDuguje.GotFocus += (s, e) => { if (txtDuguje.Text == "0.00") txtDuguje.SelectAll(); };
            txtDuguje.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    // A non-zero D forces P to 0.00 and skips it; a zero D moves to P. Example: D
                    // '250,00' sets P to 0.00 and focus goes to Val.
                    if (ParseDec(txtDuguje.Text) != 0m)
                    {
                        txtPotrazuje.Text = "0.00";
                        dtpValuta.Focus();
                    }
                    else
                    {
                        txtPotrazuje.Focus();
                        txtPotrazuje.SelectAll();
                    }
                }
            };
            p.Controls.Add(txtDuguje);

            SFp(p, "P:", 116, r);
            txtPotrazuje = new TextBox
            {
                Location = new Point(130, r),
                Width = 88,
                TextAlign = HorizontalAlignment.Right,
                Text = "0.00",
                Font = new Font("Consolas", 9F)
            };
            txtPotrazuje.GotFocus += (s, e) => { if (txtPotrazuje.Text == "0.00") txtPotrazuje.SelectAll(); };
            txtPotrazuje.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    dtpValuta.Focus();
                }
            };
            p.Controls.Add(txtPotrazuje);

            // Valuta
            SFp(p, "Val.:", 228, r);
            // Default due date is 30 days from today; PocistiStavkuFormu restores the same
            // default.
            dtpValuta = new DateTimePicker
            {
                Location = new Point(258, r),
                Width = 96,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddDays(30)
            };
            dtpValuta.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    txtBrojDok.Focus();
                    txtBrojDok.SelectAll();
                }
            };
            p.Controls.Add(dtpValuta);

            // Br. dok
            SFp(p, "Dok.:", 362, r);
            txtBrojDok = new TextBox
            {
                Location = new Point(392, r),
                Width = 110,
                Font = new Font("Segoe UI", 8.5F)
            };
            txtBrojDok.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = (e.KeyCode == Keys.Return);
                    txtOpisStavke.Focus();
                    txtOpisStavke.SelectAll();
                }
            };
            p.Controls.Add(txtBrojDok);

            // Opis stavke
            SFp(p, "Opis:", 512, r);
            txtOpisStavke = new TextBox
            {
                Location = new Point(542, r),
                Width = 250,
                Font = new Font("Segoe UI", 8.5F)
            };
            txtOpisStavke.KeyDown += (s, e) =>
            {
                // Enter in the last field saves the line; other keys are left alone.
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    DodajStavku();
                }
            };
            p.Controls.Add(txtOpisStavke);

            // Dugmad
            Btn(p, "＋ Dodaj [F4]", Color.FromArgb(15, 109, 56), Color.White, 802, r - 1, 110, 24).Click += (s, e) => DodajStavku();
            Btn(p, "✕ Briši", Color.FromArgb(163, 45, 45), Color.White, 918, r - 1, 70, 24).Click += (s, e) => BrisiStavku();
            // ↩ only clears the editor; _aktRbr returns to -1 so the next save inserts.
            Btn(p, "↩", Color.FromArgb(100, 100, 100), Color.White, 994, r - 1, 40, 24).Click += (s, e) => PocistiStavkuFormu();

            // F4 hotkey na svim stavkama
            foreach (Control c in p.Controls)
                c.KeyDown += OnStavkaKeyDown;
        }

        // ========================================================
        // UČITAVANJE PODATAKA
        // ========================================================
        private void UcitajNaloge()
        {
            // Returns until both controls exist, so an early date or text event cannot reach null
            // controls.
            if (dtpOd == null || gridNalozi == null) return;
            try
            {
                // LEFT JOIN keeps orders with no lines, whose sums become 0.00, and order 0 is
                // excluded. An empty search matches every order; otherwise the text is matched
                // inside OPIS or inside the number as text, e.g. '12' matches orders 12, 112 and
                // 1203. Newest first.
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT n.BRNAL AS [Br.nal.], n.DATUM AS [Datum], n.TIPNAL AS [Tip],
    n.OPIS AS [Opis], ISNULL(n.NAPOMENA,'') AS [Napomena],
    CAST(ISNULL(SUM(gk.duguje),   0) AS decimal(18,2)) AS [Duguje],
    CAST(ISNULL(SUM(gk.potrazuje),0) AS decimal(18,2)) AS [Potražuje]
FROM dbo.OpisNaloga n
LEFT JOIN dbo.GlavnaKnjiga gk ON gk.brnal=n.BRNAL
WHERE n.BRNAL<>0
  AND n.DATUM BETWEEN @od AND @do
  AND (@t='' OR n.OPIS LIKE '%'+@t+'%'
       OR CAST(n.BRNAL AS varchar) LIKE '%'+@t+'%')
GROUP BY n.BRNAL,n.DATUM,n.TIPNAL,n.OPIS,n.Napomena
ORDER BY n.DATUM DESC, n.BRNAL DESC",
                P("@od", dtpOd.Value.Date),
                P("@do", dtpDo.Value.Date),
                P("@t", txtTraziNalog.Text.Trim()));

                // Clearing DataSource first makes the grid rebuild its columns from the new table.
                gridNalozi.DataSource = null;
                gridNalozi.DataSource = dt;

                // Formatting is best-effort: the first missing column throws, and the remaining
                // settings are skipped without a message.
                try
                {
                    gridNalozi.Columns["Br.nal."].Width = 60;
                    gridNalozi.Columns["Datum"].Width = 80;
                    gridNalozi.Columns["Datum"].DefaultCellStyle.Format = "dd.MM.yyyy";
                    gridNalozi.Columns["Tip"].Width = 46;
                    gridNalozi.Columns["Opis"].Width = 300;
                    gridNalozi.Columns["Napomena"].Width = 310;
                    gridNalozi.Columns["Duguje"].Width = 100;
                    gridNalozi.Columns["Potražuje"].Width = 100;
                    gridNalozi.Columns["Duguje"].DefaultCellStyle.Format = "N2";
                    gridNalozi.Columns["Potražuje"].DefaultCellStyle.Format = "N2";
                    gridNalozi.Columns["Duguje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    gridNalozi.Columns["Potražuje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška nalozi: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the lines of one order with konto and partner names, binds them, and writes the
        /// totals and balance state to lblSaldo.
        /// </summary>
        private void UcitajStavke(int brnal)
        {
            try
            {
                // The partner name joins on both TipAnalitike and analitika; a line with no match
                // shows an empty name.
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.rbr AS [Rbr], gk.konto AS [Konto], k.opis AS [Opis konta],
    gk.TipAnalitike AS [Tip], gk.analitika AS [Analitika],
    ISNULL(km.NAZ1,'') AS [Naziv anal.],
    gk.duguje AS [Duguje], gk.potrazuje AS [Potražuje],
    gk.brojdok AS [Br.dok.], gk.opis AS [Opis], gk.valuta AS [Valuta]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k      ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE gk.brnal=@b ORDER BY gk.rbr",
                P("@b", brnal));

                gridStavke.DataSource = null;
                gridStavke.DataSource = dt;

                try
                {
                    gridStavke.Columns["Rbr"].Width = 38;
                    gridStavke.Columns["Konto"].Width = 78;
                    gridStavke.Columns["Opis konta"].Width = 165;
                    gridStavke.Columns["Tip"].Width = 32;
                    gridStavke.Columns["Analitika"].Width = 58;
                    gridStavke.Columns["Naziv anal."].Width = 145;
                    gridStavke.Columns["Duguje"].Width = 98;
                    gridStavke.Columns["Potražuje"].Width = 98;
                    gridStavke.Columns["Br.dok."].Width = 105;
                    gridStavke.Columns["Opis"].Width = 145;
                    gridStavke.Columns["Valuta"].Width = 78;
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Format = "N2";
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Format = "N2";
                    gridStavke.Columns["Valuta"].DefaultCellStyle.Format = "dd.MM.yyyy";
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                catch { }

                // Null amounts count as zero in the totals.
                decimal d = 0m, k = 0m;
                foreach (DataRow row in dt.Rows)
                {
                    d += row["Duguje"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Duguje"]);
                    k += row["Potražuje"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Potražuje"]);
                }
                // Balanced means the totals differ by less than 0.01. Example: D 1,500.00 and P
                // 1,450.00 give '✕ Razlika: 50.00' in orange; equal totals give '✔ Uravnotežen' in
                // green.
                bool bal = Math.Abs(d - k) < 0.01m;
                if (lblSaldo != null)
                {
                    lblSaldo.Text = "  D: " + d.ToString("#,##0.00") +
                        "   P: " + k.ToString("#,##0.00") +
                        "   " + (bal ? "✔ Uravnotežen" : "✕ Razlika: " + Math.Abs(d - k).ToString("#,##0.00"));
                    lblSaldo.ForeColor = bal
                        ? Color.FromArgb(150, 230, 150)
                        : Color.FromArgb(255, 130, 80);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška stavke: " + ex.Message);
            }
        }

        // ========================================================
        // EVENTI GRIDA
        // ========================================================
        private void OnNalogSel()
        {
            // Selection is empty while the grid rebinds or after ClearSelection; nothing changes
            // then.
            if (gridNalozi.SelectedRows.Count == 0) return;
            var row = gridNalozi.SelectedRows[0];
            var v = row.Cells["Br.nal."].Value;
            if (v == null || v == DBNull.Value) return;
            _aktBrNal = Convert.ToInt32(v);
            txtBrNal.Text = _aktBrNal.ToString();
            txtOpisNal.Text = row.Cells["Opis"].Value?.ToString() ?? "";
            if (row.Cells["Datum"].Value != DBNull.Value)
                dtpDatumNal.Value = Convert.ToDateTime(row.Cells["Datum"].Value);
            string tip = row.Cells["Tip"].Value?.ToString() ?? "";
            // IndexOf returns -1 for a type not in the list, and the combo keeps its current
            // value.
            int ti = cmbTipNal.Items.IndexOf(tip);
            if (ti >= 0) cmbTipNal.SelectedIndex = ti;
            try
            {
                // Guarded by Columns.Contains so a grid without this column leaves the note field
                // as it is.
                if (gridNalozi.Columns.Contains("Napomena"))
                    txtNapomena.Text = row.Cells["Napomena"].Value?.ToString() ?? "";
            }
            catch { }
            // Lines are loaded before the editor is cleared. Rebinding can select a first line and
            // fill the editor through OnStavkaSel; the clear then empties it and resets _aktRbr,
            // so the next save inserts.
            UcitajStavke(_aktBrNal);
            PocistiStavkuFormu();
        }

        private void OnStavkaSel()
        {
            if (gridStavke.SelectedRows.Count == 0) return;
            // The lines grid also shows the summary and journal tables, which have no Rbr column,
            // so editing only starts from real order lines.
            if (!gridStavke.Columns.Contains("Rbr")) return;
            var row = gridStavke.SelectedRows[0];
            try
            {
                // _aktRbr now points at this line, so DodajStavku updates it instead of inserting.
                _aktRbr = Convert.ToInt32(row.Cells["Rbr"].Value);
                txtKonto.Text = row.Cells["Konto"].Value?.ToString()?.Trim() ?? "";
                // Resolves the konto name and may preselect the combo from the konto; the line's
                // stored type then overrides that below.
                UcitajNazivKonta();
                string tip = row.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
                foreach (DataRowView it in cmbAnTip.Items)
                {
                    if (it.Row["TIP"].ToString().Trim() == tip)
                    {
                        cmbAnTip.SelectedItem = it;
                        break;
                    }
                }
                // A code of 0 or null shows as an empty box, which DodajStavku stores back as 0.
                int s = row.Cells["Analitika"].Value == DBNull.Value
                    ? 0
                    : Convert.ToInt32(row.Cells["Analitika"].Value);
                txtAnSifra.Text = s > 0 ? s.ToString() : "";
                UcitajNazivAnalitike();
                txtDuguje.Text = Convert.ToDecimal(row.Cells["Duguje"].Value ?? 0).ToString("N2");
                txtPotrazuje.Text = Convert.ToDecimal(row.Cells["Potražuje"].Value ?? 0).ToString("N2");
                txtBrojDok.Text = row.Cells["Br.dok."].Value?.ToString() ?? "";
                txtOpisStavke.Text = row.Cells["Opis"].Value?.ToString() ?? "";
                if (row.Cells["Valuta"].Value != DBNull.Value)
                    dtpValuta.Value = Convert.ToDateTime(row.Cells["Valuta"].Value);
            }
            catch { }
        }

        // ========================================================
        // CRUD - NALOG
        // ========================================================

        private void NoviNalog()
        {
            // Both indexes go to -1, so the next header save inserts and the next line save first
            // asks to save the header.
            _aktBrNal = -1;
            _aktRbr = -1;
            try
            {
                // Preview of the next number (highest + 1). It is not reserved; SnimaNalog
                // computes it again at insert time. On failure the box shows '(auto)'.
                int br = Convert.ToInt32(
                    DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga").Rows[0][0]);
                txtBrNal.Text = br.ToString();
                // Pale yellow marks a number that is not yet saved; SnimaNalog turns it back to
                // gray.
                txtBrNal.BackColor = Color.FromArgb(255, 255, 200);
            }
            catch { txtBrNal.Text = "(auto)"; }
            txtOpisNal.Clear();
            txtNapomena.Clear();
            txtOdDok?.Clear();
            txtDoDok?.Clear();
            cmbTipNal.SelectedIndex = 0;
            try
            {
                // Datum za novi nalog = danas ako je unutar poslovne godine, inače 1.1.god
                dtpDatumNal.Value = DateTime.Today.Year == _poslovnaGodina
                    ? DateTime.Today
                    : new DateTime(_poslovnaGodina, 1, 1);
            }
            catch { }
            // With no selected row OnNalogSel returns early, so the cleared fields stay cleared.
            gridNalozi.ClearSelection();
            // The lines grid and totals are emptied for the new order.
            gridStavke.DataSource = null;
            if (lblSaldo != null) lblSaldo.Text = "";
            PocistiStavkuFormu();
            txtOpisNal.Focus();
        }

        private void SnimaNalog()
        {
            // The permission key depends on whether a header is being created or edited.
            if (!UserAccess.Check(_aktBrNal <= 0 ? "Create" : "Edit")) return;
            // A description is the only required header field.
            if (string.IsNullOrWhiteSpace(txtOpisNal.Text))
            {
                MessageBox.Show("Unesite opis naloga!");
                return;
            }
            try
            {
                int br = _aktBrNal;
                // For a new header the number is MAX+1 read again now, not the preview in
                // txtBrNal. Example: highest 41 gives 42.
                if (br <= 0)
                {
                    br = Convert.ToInt32(DatabaseManager.Instance
                        .IzvrsiUpit("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga").Rows[0][0]);
                }

                // The first insert includes NAPOMENA; if it throws for any reason, the same insert
                // runs without that column. SYNC is written as 0, and an empty note is stored as
                // NULL.
                if (_aktBrNal <= 0)
                {
                    // INSERT – probaj sa NAPOMENA, ako kolona ne postoji doda bez nje
                    try
                    {
                        DatabaseManager.Instance.IzvrsiNaredbu(
                            "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC)" +
                            "VALUES(@b,@d,@o,@t,@n,0)",
                            P("@b", br), P("@d", dtpDatumNal.Value.Date), P("@o", txtOpisNal.Text),
                            P("@t", cmbTipNal.Text),
                            P("@n", string.IsNullOrWhiteSpace(txtNapomena?.Text) ? DBNull.Value : txtNapomena.Text));
                    }
                    catch
                    {
                        DatabaseManager.Instance.IzvrsiNaredbu(
                            "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC)" +
                            "VALUES(@b,@d,@o,@t,0)",
                            P("@b", br), P("@d", dtpDatumNal.Value.Date), P("@o", txtOpisNal.Text), P("@t", cmbTipNal.Text));
                    }
                }
                else
                {
                    // The update mirrors the insert: the full statement first, then the one
                    // without NAPOMENA if it fails.
                    try
                    {
                        DatabaseManager.Instance.IzvrsiNaredbu(
                            "UPDATE dbo.OpisNaloga SET DATUM=@d,OPIS=@o,TIPNAL=@t,NAPOMENA=@n,SYNC=0 WHERE BRNAL=@b",
                            P("@b", br), P("@d", dtpDatumNal.Value.Date), P("@o", txtOpisNal.Text), P("@t", cmbTipNal.Text),
                            P("@n", string.IsNullOrWhiteSpace(txtNapomena?.Text) ? DBNull.Value : txtNapomena.Text));
                    }
                    catch
                    {
                        DatabaseManager.Instance.IzvrsiNaredbu(
                            "UPDATE dbo.OpisNaloga SET DATUM=@d,OPIS=@o,TIPNAL=@t,SYNC=0 WHERE BRNAL=@b",
                            P("@b", br), P("@d", dtpDatumNal.Value.Date), P("@o", txtOpisNal.Text), P("@t", cmbTipNal.Text));
                    }
                }

                // From here on the header counts as saved, and later line saves use this number.
                _aktBrNal = br;
                txtBrNal.Text = br.ToString();
                txtBrNal.BackColor = Color.FromArgb(240, 244, 250); // nazad siva
                AppHelper.UpisRegLog("Nalog " + br + " snimljen");

                // Osvježi grid - ako datum naloga nije u trenutnom periodu, proširi period
                if (dtpDatumNal.Value.Date < dtpOd.Value.Date ||
                    dtpDatumNal.Value.Date > dtpDo.Value.Date)
                {
                    // Datum iz druge godine - postavi period na tu godinu
                    int god = dtpDatumNal.Value.Year;
                    // Changing the filter dates fires OnPeriodPromijenjen, which reloads the list,
                    // so this branch needs no explicit reload. Example: filter 2024 and an order
                    // dated 15.03.2023 give a filter of 01.01.2023–31.12.2023.
                    dtpOd.Value = new DateTime(god, 1, 1);
                    dtpDo.Value = new DateTime(god, 12, 31);
                }
                else
                {
                    // The date is already inside the filter; reload so the new text and totals
                    // show.
                    UcitajNaloge();
                }

                // Finds the saved number in the reloaded grid; selecting it fires OnNalogSel,
                // which reloads its lines, and the grid scrolls to it. If the search text hides
                // the order, nothing is selected.
                foreach (DataGridViewRow r in gridNalozi.Rows)
                {
                    if (r.Cells["Br.nal."].Value != DBNull.Value &&
                        Convert.ToInt32(r.Cells["Br.nal."].Value) == br)
                    {
                        r.Selected = true;
                        gridNalozi.FirstDisplayedScrollingRowIndex = r.Index;
                        break;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Greška snimanja: " + ex.Message); }
        }

        private void BrisiNalog()
        {
            // Deletion uses the 'Unpost' permission key.
            if (!UserAccess.Check("Unpost")) return;
            if (_aktBrNal <= 0) { MessageBox.Show("Odaberite nalog!"); return; }
            if (MessageBox.Show("Brisati nalog br. " + _aktBrNal + " sa SVIM stavkama?",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // Lines are deleted before the header, as two separate commands; if the second
                // fails, the lines are already gone.
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", _aktBrNal));
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", _aktBrNal));
                // Resets both indexes and the header fields, then reloads the list without the
                // deleted order.
                _aktBrNal = -1;
                _aktRbr = -1;
                gridStavke.DataSource = null;
                if (lblSaldo != null) lblSaldo.Text = "";
                txtBrNal.Text = "";
                txtOpisNal.Clear();
                txtNapomena.Clear();
                UcitajNaloge();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ========================================================
        // CRUD - STAVKA
        // ========================================================

        private void DodajStavku()
        {
            // Adds or updates one line: _aktRbr > 0 updates that rbr, otherwise a new rbr is
            // inserted.
            if (!UserAccess.Check(_aktBrNal <= 0 ? "Create" : "Edit")) return;
            if (_aktBrNal <= 0)
            {
                // An unsaved order can be saved from here. If the user answers No or the save
                // fails, _aktBrNal stays <= 0 and nothing is added.
                if (MessageBox.Show("Nalog nije snimljen. Snimiti ga sada?",
                    "Potvrda", MessageBoxButtons.YesNo) == DialogResult.Yes) SnimaNalog();
                if (_aktBrNal <= 0) return;
            }
            if (string.IsNullOrWhiteSpace(txtKonto.Text))
            { MessageBox.Show("Unesite konto!"); return; }
            // Both amounts may be non-zero; only both zero is rejected. ParseDec turns unreadable
            // text into 0, so such input also fails this check.
            decimal d = ParseDec(txtDuguje.Text);
            decimal k = ParseDec(txtPotrazuje.Text);
            if (d == 0 && k == 0)
            { MessageBox.Show("Duguje ili Potražuje mora biti > 0!"); return; }

            // A blank type is stored as a single space, the same value as the '-- Bez analitike
            // --' combo entry.
            string tipAna = cmbAnTip.SelectedValue?.ToString()?.Trim() ?? " ";
            if (tipAna.Length == 0) tipAna = " "; // prazno = bez analitike
            int anSif = 0;
            // An empty or non-numeric code is stored as 0.
            if (!string.IsNullOrWhiteSpace(txtAnSifra.Text))
                int.TryParse(txtAnSifra.Text.Trim(), out anSif);

            // Datum naloga
            DataTable dtN = DatabaseManager.Instance.IzvrsiUpit(
                "SELECT DATUM FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", _aktBrNal));
            // datnal comes from the saved header, not from the date picker, so an unsaved date
            // change does not reach the lines; today is used only when the header row is missing.
            DateTime datNal = dtN.Rows.Count > 0
                ? Convert.ToDateTime(dtN.Rows[0][0])
                : DateTime.Today;

            try
            { 
                if (_aktRbr > 0)
                {
                    // UPDATE - pokušaj sa valuta kolonom
                    try
                    {
                        // Konto is padded to 9 characters, the same form UcitajNazivKonta uses for
                        // its lookup. Example: '2020' becomes '2020' plus five spaces. If this
                        // update throws, the one without valuta runs instead.
                        DatabaseManager.Instance.IzvrsiNaredbu(@"
UPDATE dbo.GlavnaKnjiga SET konto=@k,TipAnalitike=@ta,analitika=@a,
    duguje=@d,potrazuje=@p,brojdok=@bd,opis=@o,valuta=@v
WHERE brnal=@b AND rbr=@r",
                            P("@b", _aktBrNal), P("@r", _aktRbr),
                            P("@k", txtKonto.Text.Trim().PadRight(9)),
                            P("@ta", tipAna), P("@a", anSif),
                            P("@d", d), P("@p", k),
                            P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text),
                            P("@v", dtpValuta.Value.Date));
                    }
                    catch
                    {
                        // Update inače bez valuta kolone
                        DatabaseManager.Instance.IzvrsiNaredbu(@"
UPDATE dbo.GlavnaKnjiga SET konto=@k,TipAnalitike=@ta,analitika=@a,
    duguje=@d,potrazuje=@p,brojdok=@bd,opis=@o
WHERE brnal=@b AND rbr=@r",
                            P("@b", _aktBrNal), P("@r", _aktRbr),
                            P("@k", txtKonto.Text.Trim().PadRight(9)),
                            P("@ta", tipAna), P("@a", anSif),
                            P("@d", d), P("@p", k),
                            P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text));
                    }
                }
                else
                {
                    // Next rbr within this order: highest + 1, or 1 for an order with no lines.
                    int rbr = Convert.ToInt32(DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT ISNULL(MAX(rbr),0)+1 FROM dbo.GlavnaKnjiga WHERE brnal=@b",
                        P("@b", _aktBrNal)).Rows[0][0]);
                    try
                    {
                        // New lines start with Placeno 0, Placeno_Dio 0, Placeno_NE 1 and Uplaceno
                        // 0. If this insert fails, the shorter insert without valuta and those
                        // columns runs instead.
                        DatabaseManager.Instance.IzvrsiNaredbu(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,
     duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@b,@rbr,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v,0,0,1,0)",
                            P("@b", _aktBrNal), P("@rbr", rbr), P("@dn", datNal),
                            P("@k", txtKonto.Text.Trim().PadRight(9)),
                            P("@ta", tipAna), P("@a", anSif),
                            P("@d", d), P("@p", k),
                            P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text),
                            P("@v", dtpValuta.Value.Date));
                    }
                    catch
                    {
                        DatabaseManager.Instance.IzvrsiNaredbu(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)
VALUES(@b,@rbr,@dn,@k,@ta,@a,@d,@p,@bd,@o)",
                            P("@b", _aktBrNal), P("@rbr", rbr), P("@dn", datNal),
                            P("@k", txtKonto.Text.Trim().PadRight(9)),
                            P("@ta", tipAna), P("@a", anSif),
                            P("@d", d), P("@p", k),
                            P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text));
                    }
                }
                // Logs rbr 0 for inserts, because _aktRbr is still -1 then.
                AppHelper.UpisRegLog("Stavka nalog " + _aktBrNal + " rbr " + (_aktRbr > 0 ? _aktRbr : 0));
                // Reloads lines and totals, clears the editor (which resets _aktRbr) and returns
                // focus to Konto for the next line.
                UcitajStavke(_aktBrNal);
                PocistiStavkuFormu();
                txtKonto.Focus();
            }
            catch (Exception ex) { MessageBox.Show("Greška stavka: " + ex.Message); }
        }

        private void BrisiStavku()
        {
            if (!UserAccess.Check("Edit")) return;
            // Needs a line picked in the lines grid. The editor is cleared after each order
            // selection and each save, which leaves _aktRbr at -1 until a line is clicked.
            if (_aktBrNal <= 0 || _aktRbr <= 0)
            { MessageBox.Show("Kliknite na stavku u gridu stavki!"); return; }
            if (MessageBox.Show("Brisati stavku rbr " + _aktRbr + "?",
                "Potvrda", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b AND rbr=@r",
                    P("@b", _aktBrNal), P("@r", _aktRbr));
                // Reloading refreshes the totals, so the balance reflects the removed line.
                UcitajStavke(_aktBrNal);
                PocistiStavkuFormu();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ========================================================
        // SPECIJALNI PREGLEDI (kumulativno, dnevnik, export, print)
        // ========================================================

        private void PrikaziKumulativno()
        {
            try
            {
                // One row per order in the filter period with summed D, summed P and Saldo = D −
                // P, oldest first. Example: D 1,200.00 and P 1,000.00 give Saldo 200.00. Unlike
                // the header list, the search text is not applied.
                _dtKumul = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT n.BRNAL AS [Br.nal.], n.DATUM AS [Datum], n.TIPNAL AS [Tip], n.OPIS AS [Opis],
    CAST(ISNULL(SUM(gk.duguje),   0) AS decimal(18,2)) AS [Duguje],
    CAST(ISNULL(SUM(gk.potrazuje),0) AS decimal(18,2)) AS [Potražuje],
    CAST(ISNULL(SUM(gk.duguje),0)-ISNULL(SUM(gk.potrazuje),0) AS decimal(18,2)) AS [Saldo]
FROM dbo.OpisNaloga n
LEFT JOIN dbo.GlavnaKnjiga gk ON gk.brnal=n.BRNAL
WHERE n.BRNAL<>0 AND n.DATUM BETWEEN @od AND @do
GROUP BY n.BRNAL,n.DATUM,n.TIPNAL,n.OPIS
ORDER BY n.DATUM,n.BRNAL",
                    P("@od", dtpOd.Value.Date), P("@do", dtpDo.Value.Date));

                // Replaces the lines grid while _aktBrNal is kept; OnStavkaSel stays inactive
                // because this table has no Rbr column.
                gridStavke.DataSource = null;
                gridStavke.DataSource = _dtKumul;

                try
                {
                    gridStavke.Columns["Br.nal."].Width = 62;
                    gridStavke.Columns["Datum"].Width = 80;
                    gridStavke.Columns["Datum"].DefaultCellStyle.Format = "dd.MM.yyyy";
                    gridStavke.Columns["Tip"].Width = 46;
                    gridStavke.Columns["Opis"].Width = 320;
                    foreach (DataGridViewColumn c in gridStavke.Columns)
                    {
                        if (c.Name == "Duguje" || c.Name == "Potražuje" || c.Name == "Saldo")
                        {
                            c.DefaultCellStyle.Format = "N2";
                            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        }
                    }
                }
                catch { }

                decimal tD = 0m, tK = 0m;
                // No null checks are needed here, because ISNULL and CAST in the query always
                // return a value.
                foreach (DataRow r in _dtKumul.Rows)
                {
                    tD += Convert.ToDecimal(r["Duguje"]);
                    tK += Convert.ToDecimal(r["Potražuje"]);
                }
                // The status shows both totals and the number of orders in the period.
                if (lblSaldo != null)
                    lblSaldo.Text = "  ∑ Kumulativno · D: " + tD.ToString("#,##0.00") +
                        "   P: " + tK.ToString("#,##0.00") + "  · Naloga: " + _dtKumul.Rows.Count;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void DnevnikKnjizenja()
        {
            try
            {
                // Every line in the period, ordered by date, order and rbr. It filters on the
                // line's datnal rather than the header date, and skips order 0.
                _dtDnevnik = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.datnal AS [Datum], gk.brnal AS [Br.nal.], n.TIPNAL AS [Tip],
    gk.konto AS [Konto], k.opis AS [Opis konta], gk.TipAnalitike AS [T],
    ISNULL(km.NAZ1,'') AS [Analitika],
    gk.duguje AS [Duguje], gk.potrazuje AS [Potražuje],
    gk.brojdok AS [Br.dok.], gk.opis AS [Opis], n.OPIS AS [Opis naloga]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.OpisNaloga n  ON n.BRNAL=gk.brnal
LEFT JOIN dbo.Konta k       ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km  ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do
ORDER BY gk.datnal,gk.brnal,gk.rbr",
                    P("@od", dtpOd.Value.Date), P("@do", dtpDo.Value.Date));

                gridStavke.DataSource = null;
                gridStavke.DataSource = _dtDnevnik;

                try
                {
                    gridStavke.Columns["Datum"].Width = 80;
                    gridStavke.Columns["Datum"].DefaultCellStyle.Format = "dd.MM.yyyy";
                    gridStavke.Columns["Br.nal."].Width = 58;
                    gridStavke.Columns["Tip"].Width = 44;
                    gridStavke.Columns["Konto"].Width = 76;
                    gridStavke.Columns["Opis konta"].Width = 160;
                    gridStavke.Columns["T"].Width = 28;
                    gridStavke.Columns["Analitika"].Width = 130;
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Format = "N2";
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Format = "N2";
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                catch { }

                // Raw line amounts can be null, so nulls count as zero here.
                decimal tD = 0m, tK = 0m;
                foreach (DataRow r in _dtDnevnik.Rows)
                {
                    tD += r["Duguje"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Duguje"]);
                    tK += r["Potražuje"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Potražuje"]);
                }
                // The status shows the period, both totals and the row count.
                if (lblSaldo != null)
                    lblSaldo.Text = "  📅 Dnevnik " +
                        dtpOd.Value.ToString("dd.MM.yyyy") + "-" + dtpDo.Value.ToString("dd.MM.yyyy") +
                        "  D: " + tD.ToString("#,##0.00") + "   P: " + tK.ToString("#,##0.00") +
                        "  · " + _dtDnevnik.Rows.Count + " redova";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void ExportExcel()
        {
            DataTable dt = null; string naslov = "";
            // The source is chosen by comparing the grid's current table to the stored ones by
            // reference: summary, journal, or else the lines of the current order.
            var cur = gridStavke.DataSource as DataTable;
            if (cur != null)
            {
                if (_dtKumul != null && cur == _dtKumul)
                { dt = _dtKumul; naslov = "Kumulativni pregled naloga"; }
                else if (_dtDnevnik != null && cur == _dtDnevnik)
                { dt = _dtDnevnik; naslov = "Dnevnik knjizenja"; }
                else if (_aktBrNal > 0)
                { dt = cur; naslov = "Nalog " + _aktBrNal; }
            }
            // Nothing is exported when the grid is empty or shows a table with no current order.
            if (dt == null)
            {
                MessageBox.Show("Nema podataka. Pokrenite Kumulativno ili Dnevnik.");
                return;
            }
            // Two subtitle lines: the filter period and the export time. The period appears even
            // when only one order's lines are exported.
            ExportHelper.ExportujExcel(dt, naslov,
                new[]
                {
                    "Period: " + dtpOd.Value.ToString("dd.MM.yyyy") + " - " + dtpDo.Value.ToString("dd.MM.yyyy"),
                    "Generisano: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")
                });
        }

        private void PrintPreview()
        {
            // Without a current order, the user can choose the summary. It is queried again first
            // so it matches the current period, and it also appears in the lines grid.
            if (_aktBrNal <= 0)
            {
                if (MessageBox.Show("Nije odabran nalog. Štampati kumulativni pregled?",
                    "Potvrda", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    PrikaziKumulativno();
                    PrintKumulativno();
                }
                return;
            }
            PrintNalog();
        }

        /// <summary>
        /// Returns five strings in fixed order: Firma1, Firma2, Firma3, PIB, Adresa. Missing
        /// columns, no row or any error give empty strings, so print code can index all five.
        /// </summary>
        private string[] UcitajFirmu()
        {
            string[] fl = { "", "", "", "", "" };
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TOP 1 Firma1,Firma2,Firma3,PIB,Adresa FROM dbo.Podesenja");
                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    string Sf(string c) => r.Table.Columns.Contains(c) ? r[c]?.ToString() ?? "" : "";
                    fl[0] = Sf("Firma1"); fl[1] = Sf("Firma2");
                    fl[2] = Sf("Firma3"); fl[3] = Sf("PIB");
                    fl[4] = Sf("Adresa");
                }
            }
            catch { }
            return fl;
        }

        private void PrintNalog()
        {
            try
            {
                // The header uses SELECT *; the page code reads DATUM, TIPNAL, ODDOK, DODOK and
                // OPIS from it, and a missing column throws into the catch below.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT * FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", _aktBrNal));
                var dtS = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.rbr,gk.konto,k.opis AS KontoOpis,gk.TipAnalitike,gk.analitika,
    ISNULL(km.NAZ1,'') AS Analitika,gk.duguje,gk.potrazuje,gk.brojdok,gk.opis,gk.valuta
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE gk.brnal=@b ORDER BY gk.rbr", P("@b", _aktBrNal));

                // An order with no lines still prints; only a missing header stops.
                if (dt.Rows.Count == 0) { MessageBox.Show("Nema podataka."); return; }

                DataRow hRow = dt.Rows[0];
                string[] firma = UcitajFirmu();

                var pd = new System.Drawing.Printing.PrintDocument();
                pd.DefaultPageSettings.Landscape = true;
                // Paper size is in hundredths of an inch (827 × 1169, A4) and turned to landscape;
                // the x positions up to pw = 1060 assume that width.
                pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);

                // pr (next row to print), ukD and ukP live outside the page handler so they carry
                // over between pages. BeginPrint resets them so a second render, such as printing
                // from the preview, starts at row 0.
                int pr = 0;
                decimal ukD = 0m, ukP = 0m;
                pd.BeginPrint += (s, e) => { pr = 0; ukD = 0m; ukP = 0m; };
                pd.PrintPage += (s, e) =>
                {
                    var g = e.Graphics;
                    // ml is the left margin, pw the right edge and y the running vertical position
                    // in page units.
                    float ml = 35, pw = 1060, y = 18;

                    // Zaglavlje firma
                    if (!string.IsNullOrEmpty(firma[0]))
                        g.DrawString(firma[0], new Font("Segoe UI", 9, FontStyle.Bold), Brushes.Black, ml, y);
                    if (!string.IsNullOrEmpty(firma[4]))
                        g.DrawString(firma[4], new Font("Segoe UI", 7.5F), Brushes.DimGray, ml, y + 13);
                    if (!string.IsNullOrEmpty(firma[3]))
                        g.DrawString("PIB: " + firma[3], new Font("Segoe UI", 7.5F), Brushes.DimGray, ml, y + 26);

                    // Desno - naslov
                    string naslov = "KNJIZNI NALOG  Br. " + _aktBrNal;
                    // The title is measured so that it ends exactly at the right edge pw.
                    SizeF ns = g.MeasureString(naslov, new Font("Segoe UI", 10, FontStyle.Bold));
                    g.DrawString(naslov, new Font("Segoe UI", 10, FontStyle.Bold),
                        new SolidBrush(Color.FromArgb(24, 95, 165)), pw - ns.Width, y);

                    y = 60;
                    g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1.5F), ml, y, pw, y);
                    y += 5;

                    // Info
                    string datS = Convert.ToDateTime(hRow["DATUM"]).ToString("dd.MM.yyyy");
                    g.DrawString("Datum: " + datS +
                        "   Tip: " + hRow["TIPNAL"]?.ToString() +
                        "   Od: " + hRow["ODDOK"]?.ToString() +
                        "   Do: " + hRow["DODOK"]?.ToString(),
                        new Font("Segoe UI", 8), Brushes.DimGray, ml, y);
                    y += 13;
                    g.DrawString("Opis: " + hRow["OPIS"]?.ToString(),
                        new Font("Segoe UI", 8), Brushes.DimGray, ml, y);
                    y += 14;
                    g.DrawLine(new Pen(Color.FromArgb(200, 210, 225), 0.5F), ml, y, pw, y);
                    y += 4;

                    // Zaglavlje stavki
                    float[] cx = { 35, 78, 215, 385, 428, 484, 582, 680, 770, 880 };
                    // cx holds the x position of each column and ch the captions in the same
                    // order, ten of each.
                    string[] ch = { "Rbr", "Konto", "Opis konta", "Analitika", "T",
                                    "Duguje", "Potrazuje", "Br.dok.", "Opis", "Valuta" };
                    g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), ml, y, pw - ml, 15);
                    for (int ci = 0; ci < ch.Length; ci++)
                        g.DrawString(ch[ci], new Font("Segoe UI", 7.5F, FontStyle.Bold), Brushes.White, cx[ci], y + 2);
                    y += 16;

                    var fn = new Font("Segoe UI", 8F);
                    var fm = new Font("Consolas", 7.5F);

                    // The header block repeats on every page and ends at y = 112. A row prints
                    // only while y <= 700, so at 14 units per row a page holds 43 lines; 50 lines
                    // give 43 on page one and 7 on page two.
                    while (pr < dtS.Rows.Count)
                    {
                        DataRow row = dtS.Rows[pr];
                        if (y > 700) { e.HasMorePages = true; break; }
                        // Odd rows get a light background stripe.
                        if (pr % 2 == 1)
                            g.FillRectangle(new SolidBrush(Color.FromArgb(245, 248, 253)), ml, y, pw - ml, 14);

                        g.DrawString(row["rbr"].ToString(), fm, Brushes.Black, cx[0], y);
                        g.DrawString(row["konto"].ToString().Trim(), fm, Brushes.Black, cx[1], y);
                        g.DrawString(Trunc(row["KontoOpis"]?.ToString(), 20), fn, Brushes.Black, cx[2], y);
                        g.DrawString(Trunc(row["Analitika"]?.ToString(), 14), fn, Brushes.Black, cx[3], y);
                        g.DrawString(row["TipAnalitike"]?.ToString()?.Trim(), fm, Brushes.Black, cx[4], y);

                        decimal dug = row["duguje"] == DBNull.Value ? 0m : Convert.ToDecimal(row["duguje"]);
                        decimal pot = row["potrazuje"] == DBNull.Value ? 0m : Convert.ToDecimal(row["potrazuje"]);
                        ukD += dug; ukP += pot;

                        // Zero amounts are left blank.
                        if (dug > 0) g.DrawString(dug.ToString("#,##0.00"), fm,
                            new SolidBrush(Color.FromArgb(10, 60, 140)), cx[5], y);
                        if (pot > 0) g.DrawString(pot.ToString("#,##0.00"), fm,
                            new SolidBrush(Color.FromArgb(120, 20, 20)), cx[6], y);

                        g.DrawString(Trunc(row["brojdok"]?.ToString(), 12), fn, Brushes.Black, cx[7], y);
                        g.DrawString(Trunc(row["opis"]?.ToString(), 13), fn, Brushes.Black, cx[8], y);
                        if (row["valuta"] != DBNull.Value)
                            g.DrawString(Convert.ToDateTime(row["valuta"]).ToString("dd.MM.yy"),
                                fm, Brushes.Black, cx[9], y);

                        y += 14;
                        pr++;
                    }

                    // Totals and balance appear only on the last page, where HasMorePages is still
                    // false. Balanced means a difference under 0.01, as on screen.
                    if (!e.HasMorePages)
                    {
                        var fb = new Font("Segoe UI", 8F, FontStyle.Bold);
                        g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1F), ml, y + 2, pw, y + 2);
                        y += 8;
                        g.DrawString("UKUPNO:", fb, Brushes.Black, cx[3], y);
                        g.DrawString(ukD.ToString("#,##0.00"), fb,
                            new SolidBrush(Color.FromArgb(10, 60, 140)), cx[5], y);
                        g.DrawString(ukP.ToString("#,##0.00"), fb,
                            new SolidBrush(Color.FromArgb(120, 20, 20)), cx[6], y);
                        bool bal = Math.Abs(ukD - ukP) < 0.01m;
                        g.DrawString(bal ? "OK uravnotezen" : "RAZLIKA: " + Math.Abs(ukD - ukP).ToString("#,##0.00"),
                            fb, bal ? Brushes.DarkGreen : Brushes.Red, cx[7], y);
                    }
                };

                // The preview renders the document; printing from the preview runs BeginPrint
                // again.
                new PrintPreviewDialog { Document = pd, WindowState = FormWindowState.Maximized,
                    Text = "Print Preview - Nalog " + _aktBrNal }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Greska print: " + ex.Message); }
        }

        private void PrintKumulativno()
        {
            // Prints the last summary table; PrintPreview refreshes it just before calling this.
            if (_dtKumul == null) { MessageBox.Show("Nema kumulativnih podataka."); return; }
            string[] firma = UcitajFirmu();

            var pd = new System.Drawing.Printing.PrintDocument();
            // Portrait, with pw = 800 as the right edge.
            pd.DefaultPageSettings.Landscape = false;
            pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);

            int pr = 0;
            decimal tD = 0m, tK = 0m;
            pd.BeginPrint += (s, e) => { pr = 0; tD = 0m; tK = 0m; };
            pd.PrintPage += (s, e) =>
            {
                var g = e.Graphics;
                float ml = 35, pw = 800, y = 18;

                // Firma
                if (!string.IsNullOrEmpty(firma[0]))
                    g.DrawString(firma[0], new Font("Segoe UI", 9, FontStyle.Bold), Brushes.Black, ml, y);
                // Only the first firm line is printed here; the title starts 40 units lower.
                y += 40;

                g.DrawString("KUMULATIVNI PREGLED  " +
                    dtpOd.Value.ToString("dd.MM.yyyy") + " - " +
                    dtpDo.Value.ToString("dd.MM.yyyy"),
                    new Font("Segoe UI", 10, FontStyle.Bold),
                    new SolidBrush(Color.FromArgb(24, 95, 165)), ml, y);
                y += 18;
                g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1.5F), ml, y, pw, y);
                y += 5;

                float[] cx = { 35, 80, 132, 190, 465, 572, 680 };
                string[] ch = { "Br.", "Datum", "Tip", "Opis", "Duguje", "Potrazuje", "Saldo" };
                g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), ml, y, pw - ml, 15);
                for (int ci = 0; ci < ch.Length; ci++)
                    g.DrawString(ch[ci], new Font("Segoe UI", 7.5F, FontStyle.Bold), Brushes.White, cx[ci], y + 2);
                y += 16;

                var fn = new Font("Segoe UI", 8F);
                var fm = new Font("Consolas", 7.5F);
                // The header ends at y = 97 and rows print while y <= 680, so each page holds 42
                // orders.
                while (pr < _dtKumul.Rows.Count)
                {
                    DataRow row = _dtKumul.Rows[pr];
                    if (y > 680) { e.HasMorePages = true; break; }
                    if (pr % 2 == 1)
                        g.FillRectangle(new SolidBrush(Color.FromArgb(245, 248, 253)), ml, y, pw - ml, 14);
                    g.DrawString(row["Br.nal."].ToString(), fm, Brushes.Black, cx[0], y);
                    g.DrawString(Convert.ToDateTime(row["Datum"]).ToString("dd.MM.yy"), fm, Brushes.Black, cx[1], y);
                    g.DrawString(row["Tip"]?.ToString(), fn, Brushes.Black, cx[2], y);
                    g.DrawString(Trunc(row["Opis"]?.ToString(), 35), fn, Brushes.Black, cx[3], y);
                    // These values come from the summary query, which returns no nulls for them.
                    decimal d2 = Convert.ToDecimal(row["Duguje"]);
                    decimal p2 = Convert.ToDecimal(row["Potražuje"]);
                    decimal sal = Convert.ToDecimal(row["Saldo"]);
                    tD += d2; tK += p2;
                    g.DrawString(d2.ToString("#,##0.00"), fm, new SolidBrush(Color.FromArgb(10, 60, 140)), cx[4], y);
                    g.DrawString(p2.ToString("#,##0.00"), fm, new SolidBrush(Color.FromArgb(120, 20, 20)), cx[5], y);
                    g.DrawString(sal.ToString("#,##0.00"), fm, Brushes.Black, cx[6], y);
                    y += 14;
                    pr++;
                }

                // The last page totals D and P; Saldo has no total.
                if (!e.HasMorePages)
                {
                    var fb = new Font("Segoe UI", 8F, FontStyle.Bold);
                    g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1F), ml, y + 2, pw, y + 2);
                    y += 8;
                    g.DrawString("UKUPNO:", fb, Brushes.Black, cx[3], y);
                    g.DrawString(tD.ToString("#,##0.00"), fb, new SolidBrush(Color.FromArgb(10, 60, 140)), cx[4], y);
                    g.DrawString(tK.ToString("#,##0.00"), fb, new SolidBrush(Color.FromArgb(120, 20, 20)), cx[5], y);
                }
            };

            new PrintPreviewDialog { Document = pd, WindowState = FormWindowState.Maximized,
                Text = "Print Preview - Kumulativno" }.ShowDialog();
        }

        // ========================================================
        // CMB ANALITIKE
        // ========================================================
        private void PuniCmbAnTip()
        {
            // Builds a local two-column table so a '-- Bez analitike --' entry with TIP ' ' sits
            // at index 0, ahead of the types from dbo.TipKomitenta. If the query fails, only that
            // entry remains.
            var dt = new DataTable();
            dt.Columns.Add("TIP"); dt.Columns.Add("OPIS");
            dt.Rows.Add(" ", "-- Bez analitike --");
            try
            {
                var src = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TIP, TIP+' - '+OPIS AS OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                foreach (DataRow row in src.Rows)
                    dt.Rows.Add(row["TIP"].ToString(), row["OPIS"].ToString());
            }
            catch { }
            // After binding, Items are DataRowView rows and SelectedValue is the TIP text, which
            // the type-matching loops elsewhere rely on.
            cmbAnTip.DataSource = dt;
            cmbAnTip.DisplayMember = "OPIS";
            cmbAnTip.ValueMember = "TIP";
        }

        // ========================================================
        // NAZIVI SA BAZE
        // ========================================================
        private void UcitajNazivKonta()
        {
            // An empty konto clears the name and stops here.
            string k = txtKonto.Text.Trim();
            if (k.Length == 0) { lblKontoNaziv.Text = ""; _kontoNadjen = false; return; }
            try
            {
                // Konto is padded to 9 characters, matching the form DodajStavku writes.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT opis,TipAnalitike FROM dbo.Konta WHERE konto=@k", P("@k", k.PadRight(9)));
                if (dt.Rows.Count > 0)
                {
                    lblKontoNaziv.Text = dt.Rows[0]["opis"].ToString();
                    _kontoNadjen = true;
                    // Auto-select tip analitike iz konta
                    string tipAn = dt.Rows[0]["TipAnalitike"].ToString().Trim();
                    // A konto with a TipAnalitike selects that type in the combo; a blank one
                    // leaves the combo as it is.
                    if (tipAn.Length > 0 && cmbAnTip != null)
                        foreach (DataRowView it in cmbAnTip.Items)
                            if (it.Row["TIP"].ToString().Trim() == tipAn)
                            { cmbAnTip.SelectedItem = it; break; }
                }
                else
                {
                    // For an unknown konto the name is cleared and the konto lookup opens at once.
                    // This method runs on Leave, from Enter/Tab and from OnStavkaSel, so any of
                    // these paths can open it.
                    lblKontoNaziv.Text = "";
                    _kontoNadjen = false;
                    // Konto nije pronađen - otvori lookup
                    var frm = FrmLookup.ZaKonto("");
                    if (frm.ShowDialog() == DialogResult.OK && frm.OdabraniRed != null)
                    {
                        // The chosen konto is read again to show its name and type; cancelling the
                        // lookup leaves the typed text with no name.
                        txtKonto.Text = frm.OdabraniRed["Konto"].ToString().Trim();
                        // Osvježi naziv
                        var dt2 = DatabaseManager.Instance.IzvrsiUpit(
                            "SELECT opis,TipAnalitike FROM dbo.Konta WHERE konto=@k",
                            P("@k", txtKonto.Text.PadRight(9)));
                        if (dt2.Rows.Count > 0)
                        {
                            lblKontoNaziv.Text = dt2.Rows[0]["opis"].ToString();
                            _kontoNadjen = true;
                            string tipAn2 = dt2.Rows[0]["TipAnalitike"].ToString().Trim();
                            if (tipAn2.Length > 0 && cmbAnTip != null)
                                foreach (DataRowView it in cmbAnTip.Items)
                                    if (it.Row["TIP"].ToString().Trim() == tipAn2)
                                    { cmbAnTip.SelectedItem = it; break; }
                        }
                    }
                }
            }
            catch { }
        }

        // Naziv analitike za unesenu šifru
        private void UcitajNazivAnalitike()
        {
            // Needs a selected type and a numeric code; otherwise the name label is cleared.
            string tip = cmbAnTip?.SelectedValue?.ToString()?.Trim() ?? "";
            if (tip.Length == 0 || string.IsNullOrWhiteSpace(txtAnSifra.Text))
            { lblAnNaziv.Text = ""; return; }
            int s;
            if (!int.TryParse(txtAnSifra.Text.Trim(), out s)) { lblAnNaziv.Text = ""; return; }
            try
            {
                // The name is NAZ1 and NAZ2 joined by a space and trimmed, so a missing NAZ2
                // leaves no trailing space.
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS N" +
                    " FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", P("@t", tip), P("@s", s));
                // '? nije pronađen' is shown when no partner has this type and code.
                lblAnNaziv.Text = dt.Rows.Count > 0
                    ? dt.Rows[0]["N"].ToString()
                    : "? nije pronađen";
            }
            catch { }
        }

        // ========================================================
        // F4 DODAJ STAVKU
        // ========================================================
        private void OnStavkaKeyDown(object sender, KeyEventArgs e)
        {
            // F4 from any control on the line panel saves the line, then prefills the counter
            // line.
            if (e.KeyCode != Keys.F4) return;
            e.SuppressKeyPress = true;

            // Values are captured first, because DodajStavku clears the editor on success.
            decimal dugVr = ParseDec(txtDuguje.Text);
            decimal potVr = ParseDec(txtPotrazuje.Text);
            string opis = txtOpisStavke.Text;
            string brDok = txtBrojDok.Text;
            DateTime val = dtpValuta.Value;

            DodajStavku();
            // Stops when the order is still unsaved, for example when the user declined to save
            // it.
            if (_aktBrNal <= 0) return;

            // Document number, description and due date carry over to the next line.
            txtOpisStavke.Text = opis;
            txtBrojDok.Text = brDok;
            dtpValuta.Value = val;

            // Prebaci D→P ili P→D
            if (dugVr > 0)
            {
                // The amount moves to the other side. Example: a line saved with D 500.00 leaves
                // the next line with D 0.00 and P 500.00; when neither amount is positive, nothing
                // moves.
                txtDuguje.Text = "0.00";
                txtPotrazuje.Text = dugVr.ToString("N2");
            }
            else if (potVr > 0)
            {
                txtPotrazuje.Text = "0.00";
                txtDuguje.Text = potVr.ToString("N2");
            }

            // Očisti konto i fokus
            txtKonto.Text = "";
            // The konto is cleared for the counter account, and _aktRbr is reset so the next save
            // inserts.
            lblKontoNaziv.Text = "";
            _aktRbr = -1;
            txtKonto.SelectAll();
            txtKonto.Focus();
        }

        private void PocistiStavkuFormu()
        {
            // Returns the line editor to its new-line state: _aktRbr -1, blank type, amounts 0.00,
            // due date today + 30.
            _aktRbr = -1;
            txtKonto.Text = "";
            lblKontoNaziv.Text = "";
            // Index 0 is the '-- Bez analitike --' entry; this step is skipped while the combo is
            // still empty.
            if (cmbAnTip?.Items.Count > 0) cmbAnTip.SelectedIndex = 0;
            txtAnSifra.Text = "";
            lblAnNaziv.Text = "";
            txtDuguje.Text = "0.00";
            txtPotrazuje.Text = "0.00";
            txtBrojDok.Text = "";
            txtOpisStavke.Text = "";
            dtpValuta.Value = DateTime.Today.AddDays(30);
        }

        // ========================================================
        // HELPERI
        // ========================================================
        private static decimal ParseDec(string s)
        {
            // Spaces are removed and commas become dots before an invariant-culture parse, and
            // null is treated as '0'. Examples: '1 500,00' gives 1500.00, '12,5' gives 12.5, 'abc'
            // gives 0.
            s = (s ?? "0").Replace(" ", "").Replace(",", ".");
            decimal d;
            return decimal.TryParse(s,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out d)
                ? d : 0m;
        }

        private static string Trunc(string s, int max)
        {
            // Cuts to max characters and appends '..'; null gives an empty string. Example:
            // Trunc('abcdefghijkl', 10) gives 'abcdefghij..'.
            return s != null && s.Length > max ? s.Substring(0, max) + ".." : (s ?? "");
        }

        /// <summary>
        /// Read-only grid with single full-row selection, so SelectedRows[0] is the one selected
        /// row. rh sets the row height: 21 for headers, 20 for lines.
        /// </summary>
        private DataGridView Grid(int rh)
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(230, 234, 240),
                ColumnHeadersHeight = 24,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowTemplate = { Height = rh },
                Font = new Font("Segoe UI", 8.5F),
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(24, 95, 165),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    SelectionBackColor = Color.FromArgb(24, 95, 165)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(30, 30, 30),
                    SelectionBackColor = Color.FromArgb(214, 229, 248),
                    SelectionForeColor = Color.FromArgb(10, 40, 80),
                    Padding = new Padding(4, 0, 4, 0)
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(246, 249, 253),
                    SelectionBackColor = Color.FromArgb(214, 229, 248)
                }
            };
        }

        private ToolStripButton TsBtn(ToolStrip ts, string t, Color bg, Color fg)
        {
            // The button is added to ts and returned, so callers can chain the Click handler.
            var b = new ToolStripButton(t)
            {
                BackColor = bg,
                ForeColor = fg,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(2),
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = new Font("Segoe UI", 8.5F)
            };
            ts.Items.Add(b);
            return b;
        }

        private Button Btn(Panel p, string t, Color bg, Color fg, int x, int y, int w, int h)
        {
            // Flat, borderless button placed at an absolute position on p and returned for Click
            // wiring.
            var b = new Button
            {
                Text = t,
                Location = new Point(x, y),
                Width = w,
                Height = h,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8F)
            };
            b.FlatAppearance.BorderSize = 0;
            p.Controls.Add(b);
            return b;
        }

        private Button BtnL(Panel p, int x, int y)
        {
            // Small '...' button placed beside a code box; the callers wire it to a lookup dialog.
            var b = new Button
            {
                Text = "...",
                Location = new Point(x, y),
                Width = 24,
                Height = 20,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 238, 250),
                Font = new Font("Segoe UI", 7.5F)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 230);
            p.Controls.Add(b);
            return b;
        }

        private void SFp(Panel p, string t, int x, int y)
        {
            // The caption sits one pixel below y so it lines up with the text box placed at the
            // same y.
            p.Controls.Add(new Label
            {
                Text = t,
                Location = new Point(x, y + 1),
                AutoSize = true,
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.FromArgb(80, 80, 80)
            });
        }

        private static Label FL(string t)
        {
            // The top margin of 5 lines the caption up with the date pickers in the flow panel.
            return new Label { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 5, 0, 0) };
        }

        /// <summary>
        /// Null becomes DBNull.Value so the parameter sends SQL NULL; the SQL type is inferred from
        /// the value.
        /// </summary>
        private static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);
    }
}
