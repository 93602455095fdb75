/*
 * Manages one journal order in a Windows Forms screen. The order is a header row in dbo.OpisNaloga
 * plus its ledger lines in dbo.GlavnaKnjiga, and its status moves from N (draft, editable) to K
 * (posted, locked) to S (reversed). On load it checks whether the STATUS and KREIRAO columns
 * exist, reads the working year, fills the analytic-type combos, and then opens a given order or
 * starts a blank one. Saving a line goes through DodajStavku, which first forces the header to be
 * saved as a draft, inserts or updates by rbr and reloads the grid, whose totals decide whether
 * posting is enabled. The fields _aktBrNal, _aktRbr and _status carry the current order, the
 * selected line and its state between handlers, and PostaviBadge turns the editing controls on or
 * off for a status.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    /// <summary>
    /// Profesionalna glavna knjiga sa stvarnim workflow-om:
    ///   NACRT  -> slobodna izmjena
    ///   KNJIŽEN -> zakljucan (nema Delete/Update), jedino Storno
    ///   STORNIRANO -> oznacen, novi nalog sa obrnutim stavkama
    /// Posebna tabela protivkonta ispod obavezne analitike.
    /// </summary>
    public class FrmKnjizenjeNaloga : Form
    {
        private TextBox txtBrNal, txtOpisNal, txtNapomena;
        private DateTimePicker dtpDatumNal;
        private ComboBox cmbTipNal;
        private Label lblStatusBadge;

        private TextBox txtKonto, txtAnSifra, txtDuguje, txtPotrazuje, txtBrojDok, txtOpisStavke;
        private DateTimePicker dtpValuta;
        private Label lblKontoNaziv, lblAnNaziv;
        private ComboBox cmbAnTip;
        private Button btnDodajStavku, btnBrisiStavku, btnOcistiStavku;
        /// <summary>
        /// True only when both STATUS and KREIRAO exist on dbo.OpisNaloga. It picks between the
        /// extended and the plain column lists in the header SQL, and posting is refused while it
        /// is false.
        /// </summary>
        private bool _imaErpKolone;
        /// <summary>
        /// Set to false at the start of every DodajStavku call and to true only after its INSERT or
        /// UPDATE succeeds. SnimiStavkuIPromijeniStranu reads it to decide whether to go on and
        /// build the opposite-side line.
        /// </summary>
        private bool _stavkaSnimljena;
        private CheckBox chkAutoProtukonto;
        private Label lblTipkaPomoc;
        private TextBox txtProtuKonto, txtProtuAnSifra;
        private Label lblProtuKontoNaziv, lblProtuAnNaziv;
        private ComboBox cmbProtuAnTip;

        private DataGridView gridStavke;
        private Label lblSaldo;
        private ToolStripButton btnNoviTs, btnSnimiTs, btnKnjiziTs, btnStornoTs, btnBrisiTs, btnPregledTs;

        /// <summary>
        /// A value of -1 means no saved header, or that the line form holds a new line rather than
        /// a grid row. A positive _aktRbr makes DodajStavku update that row instead of inserting a
        /// new one.
        /// </summary>
        private int _aktBrNal = -1, _aktRbr = -1;
        /// <summary>
        /// Replaced in OnLoad by the database working year when it lies in 2000–2100. NoviNalog
        /// uses it to choose the default order date.
        /// </summary>
        private int _poslovnaGodina = DateTime.Today.Year;   // default godina datuma
        /// <summary>
        /// Mirrors the order's status code. PostaviBadge shows the draft label for any code other
        /// than K or S, but it enables editing only for exactly "N".
        /// </summary>
        private string _status = "N";
        /// <summary>
        /// Order number passed to the int constructor. A null or non-positive value makes OnLoad
        /// start a new order instead.
        /// </summary>
        private readonly int? _otvoriBrNal;

        /// <summary>Novi prazan nalog.</summary>
        public FrmKnjizenjeNaloga() : this(null) { }
        /// <summary>Otvara se direktno postojeći nalog (iz pregleda knjiženja).</summary>
        public FrmKnjizenjeNaloga(int brNal) : this((int?)brNal) { }
        /// <summary>
        /// Both public constructors funnel here. The parameterless one passes null, and the int one
        /// casts to int?.
        /// </summary>
        private FrmKnjizenjeNaloga(int? brNal)
        {
            _otvoriBrNal = brNal;
            Text = "Knjiženje naloga";
            Size = new Size(1300, 880);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 12f);
            BackColor = Color.FromArgb(245, 247, 250);
            // KeyPreview lets the form-level KeyDown handler (OnStavkaKeyDown) receive F2–F7 while
            // a child control has focus.
            KeyPreview = true;
            // A failure to set the icon is ignored so the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            // Only controls are built here. Database work waits for the Load event wired at the
            // end of Izgradi.
            Izgradi();
        }

        /// <summary>
        /// Builds the toolbar, the status strip and a four-row table: header 86 px, line entry 176
        /// px, caption bar 34 px, and the grid filling the rest.
        /// </summary>
        private void Izgradi()
        {
            var ts = new ToolStrip { BackColor = Color.White, GripStyle = ToolStripGripStyle.Hidden,
                                     Padding = new Padding(5), RenderMode = ToolStripRenderMode.System };
            btnNoviTs   = TsBtn(ts, "＋ Novi",           Color.FromArgb(15,109,56), Color.White);
            btnSnimiTs  = TsBtn(ts, "✔ Snimi nacrt",    Color.FromArgb(24,95,165), Color.White);
            btnKnjiziTs = TsBtn(ts, "🔒 Knjiži",         Color.FromArgb(15,90,40), Color.White);
            ts.Items.Add(new ToolStripSeparator());
            btnStornoTs = TsBtn(ts, "↺ Storno",          Color.FromArgb(150,90,10), Color.White);
            btnBrisiTs  = TsBtn(ts, "✕ Briši nacrt",     Color.FromArgb(163,45,45), Color.White);
            ts.Items.Add(new ToolStripSeparator());
            btnPregledTs= TsBtn(ts, "📋 Knjižni nalozi", Color.FromArgb(60,100,160), Color.White);
            // The close button is not kept in a field because nothing else enables or disables it.
            TsBtn(ts, "⊠ Zatvori", Color.FromArgb(60,60,60), Color.White).Click += (s,e) => Close();

            btnNoviTs.Click   += (s,e) => NoviNalog();
            btnSnimiTs.Click  += (s,e) => SnimiNacrt();
            btnKnjiziTs.Click += (s,e) => KnjiziNalog();
            btnStornoTs.Click += (s,e) => StorniNalog();
            btnBrisiTs.Click  += (s,e) => BrisiNacrt();
            // Opens the order list as a separate modeless window. This form is not refreshed from
            // it.
            btnPregledTs.Click+= (s,e) => new FrmPregledKnjizenja().Show();

            var sb = new StatusStrip { BackColor=Color.White };
            sb.Items.Add(new ToolStripStatusLabel("Nalog za knjiženje"));

            var tbl = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4,
                Padding=new Padding(10,8,10,8) };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Header
            var pnlH = new Panel { Dock=DockStyle.Fill, BackColor=Color.FromArgb(235,241,252),
                                   Padding=new Padding(6) };
            // Draws only a coloured top border across the header panel.
            pnlH.Paint += (s,e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(24,95,165),3), 0, 0, pnlH.Width, 0);
            IzgradiHeader(pnlH);
            tbl.Controls.Add(pnlH, 0, 0);

            // Forma stavke
            var pnlS = new Panel { Dock=DockStyle.Fill, BackColor=Color.White, Padding=new Padding(6) };
            pnlS.Paint += (s,e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(24,95,165),2), 0, 0, pnlS.Width, 0);
            IzgradiFormuStavke(pnlS);
            tbl.Controls.Add(pnlS, 0, 1);

            // Traka stavki + saldo
            var pnlLbl = new Panel { Dock=DockStyle.Fill, BackColor=Color.FromArgb(24,95,165),
                                     Padding=new Padding(10,6,10,0) };
            var lbl = new Label { Dock=DockStyle.Left, AutoSize=true, ForeColor=Color.White,
                                  Font=new Font("Segoe UI",9f,FontStyle.Bold), Text="STAVKE NALOGA" };
            lblSaldo= new Label { Dock=DockStyle.Right, AutoSize=true, ForeColor=Color.White,
                                  Font=new Font("Consolas",9.5f,FontStyle.Bold) };
            pnlLbl.Controls.Add(lblSaldo);
            pnlLbl.Controls.Add(lbl);
            tbl.Controls.Add(pnlLbl, 0, 2);

            // Grid(24) creates a read-only, single-row, full-row-selection grid with 24-pixel
            // rows.
            gridStavke = Grid(24);
            // Selecting a row copies it into the line form and sets _aktRbr, so the next save
            // updates that row instead of inserting.
            gridStavke.SelectionChanged += (s,e) => OnStavkaSel();
            // A double-click reloads the row only in draft state. Plain selection changes still
            // fill the form on locked orders, where the inputs are disabled.
            gridStavke.CellDoubleClick += (s,e) => { if (e.RowIndex>=0 && _status=="N") OnStavkaSel(); };
            tbl.Controls.Add(gridStavke, 0, 3);

            // The fill table is added first and the toolbar and status strip after it, so docking
            // gives the top and bottom edges to the strips and leaves the table the remaining
            // space.
            Controls.Add(tbl);
            Controls.Add(ts);
            Controls.Add(sb);
            // Loading runs once the form is shown, after all controls exist.
            Load += (s,e) => OnLoad();
        }

        /// <summary>
        /// The steps run in a fixed order. The column check must come before UcitajNalog, whose
        /// SELECT depends on _imaErpKolone, and the type combos must be filled before a row's TIP
        /// can be matched to an item.
        /// </summary>
        private void OnLoad()
        {
            // Any failure of the check is treated as the plain schema: no status column, and
            // posting is refused.
            try { _imaErpKolone = KolonaPostoji("OpisNaloga", "STATUS") && KolonaPostoji("OpisNaloga", "KREIRAO"); }
            catch { _imaErpKolone = false; }
            // Dohvati aktivnu godinu
            try
            {
                int g = NorneRia.Helpers.DatabaseManager.Instance.DohvatiRadnuGodinu();
                // A year outside 2000–2100 is ignored, and the calendar year stays in use.
                if (g >= 2000 && g <= 2100) _poslovnaGodina = g;
            }
            catch { }
            // If the combo fill fails, the combo stays empty and the rest of loading continues.
            try { PuniCmbAnTip(); } catch { }
            // Only a positive number opens an existing order. Zero, negative or missing numbers
            // start a blank one.
            if (_otvoriBrNal.HasValue && _otvoriBrNal.Value > 0) UcitajNalog(_otvoriBrNal.Value);
            else NoviNalog();
        }

        // ==========================================================
        // HEADER NALOG
        // ==========================================================
        private void IzgradiHeader(Panel p)
        {
            // Builds small caption labels at y=3 above the inputs at y=14.
            Label FL(string t, int x, int y=3) => new Label { Text=t, Location=new Point(x,y),
                AutoSize=true, Font=new Font("Segoe UI",7f), ForeColor=Color.FromArgb(80,80,80) };

            p.Controls.Add(FL("Br."    , 6));
            p.Controls.Add(FL("Datum"  ,64));
            p.Controls.Add(FL("Tip"    ,168));
            p.Controls.Add(FL("Opis"   ,238));
            p.Controls.Add(FL("Napomena",530));

            // Read-only. The number is assigned on the first draft save; until then NoviNalog
            // shows "(auto)".
            txtBrNal = new TextBox { Location=new Point(6,14), Width=52, ReadOnly=true,
                BackColor=Color.FromArgb(240,244,250), Font=new Font("Consolas",9f) };
            dtpDatumNal = new DateTimePicker { Location=new Point(64,14), Width=85,
                Format=DateTimePickerFormat.Short };
            cmbTipNal = new ComboBox { Location=new Point(168,14), Width=62,
                DropDownStyle=ComboBoxStyle.DropDownList, Font=new Font("Segoe UI",8.5f) };
            // UcitajNalog selects an entry by exact text. A type from the database that is not in
            // this list leaves the previous selection in place.
            cmbTipNal.Items.AddRange(new object[]{ "IZF","ULF","IZV","BLG","MEM","ORD","KOR","PLT","POCET" });
            cmbTipNal.SelectedIndex = 0;
            // Otvori dropdown kad combobox dobije fokus, a Enter prelazi na sljedeće polje.
            cmbTipNal.Enter += (s, e) => { if (cmbTipNal.Enabled) cmbTipNal.DroppedDown = true; };
            // Enter moves focus along the header chain: date → type → description → note → account
            // field of the line form.
            cmbTipNal.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; txtOpisNal.Focus(); txtOpisNal.SelectAll(); } };
            dtpDatumNal.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; FokusCombo(cmbTipNal); } };
            txtOpisNal= new TextBox { Location=new Point(238,14), Width=282, Font=new Font("Segoe UI",8.5f) };
            txtNapomena=new TextBox { Location=new Point(530,14), Width=210, Font=new Font("Segoe UI",8.5f) };
            // Enter u header poljima premješta na sljedeće polje
            txtOpisNal.KeyDown += (s, e) =>
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; txtNapomena.Focus(); txtNapomena.SelectAll(); } };
            txtNapomena.KeyDown += (s, e) =>
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; txtKonto.Focus(); } };

            // Text and colour are replaced by PostaviBadge whenever the status is set.
            lblStatusBadge = new Label { Location=new Point(748,12), Width=250, Height=22,
                TextAlign=ContentAlignment.MiddleCenter, Font=new Font("Segoe UI",8f,FontStyle.Bold),
                ForeColor=Color.White, BackColor=Color.FromArgb(140,140,140), Text="NACRT" };

            p.Controls.AddRange(new Control[]{ txtBrNal, dtpDatumNal, cmbTipNal, txtOpisNal,
                                               txtNapomena, lblStatusBadge });
        }

        /// <summary>
        /// Records the status and switches every editing control. Delete, post and reverse also
        /// depend on whether a saved order number exists.
        /// </summary>
        private void PostaviBadge(string status)
        {
            _status = status;
            switch (status)
            {
                case "K": lblStatusBadge.Text = "🔒 KNJIŽENO — zaključano";
                          lblStatusBadge.BackColor = Color.FromArgb(15,109,56); break;
                case "S": lblStatusBadge.Text = "↺ STORNIRANO";
                          lblStatusBadge.BackColor = Color.FromArgb(150,90,10); break;
                default:  lblStatusBadge.Text = "✎ NACRT — može se mijenjati";
                          lblStatusBadge.BackColor = Color.FromArgb(24,95,165); break;
            }
            // Only "N" allows editing. K and S lock both the header and the line inputs.
            bool edit = status == "N";
            cmbAnTip.Enabled = txtKonto.Enabled = txtAnSifra.Enabled =
                txtDuguje.Enabled = txtPotrazuje.Enabled = dtpValuta.Enabled =
                txtBrojDok.Enabled = txtOpisStavke.Enabled = edit;
            btnDodajStavku.Enabled = edit;
            btnBrisiStavku.Enabled = edit;
            // Guards let the method run even if the counter-account controls are not created.
            if (chkAutoProtukonto != null) chkAutoProtukonto.Enabled = edit;
            if (txtProtuKonto != null) txtProtuKonto.Enabled = edit;
            if (txtProtuAnSifra != null) txtProtuAnSifra.Enabled = edit;
            if (cmbProtuAnTip != null) cmbProtuAnTip.Enabled = edit;
            txtOpisNal.Enabled = txtNapomena.Enabled = cmbTipNal.Enabled = dtpDatumNal.Enabled = edit;
            btnSnimiTs.Enabled = edit;
            // Deleting and posting need a saved header. UcitajStavke may turn posting off again
            // when the totals do not balance.
            btnBrisiTs.Enabled = edit && _aktBrNal > 0;
            btnKnjiziTs.Enabled= edit && _aktBrNal > 0;
            // Reversal is offered only for a posted order, never for a draft or for one that is
            // already reversed.
            btnStornoTs.Enabled= status == "K" && _aktBrNal > 0;
        }

        // ==========================================================
        // FORMA STAVKE + PROTIVKONTO
        // ==========================================================
        private void IzgradiFormuStavke(Panel p)
        {
            // Section caption of the line form. The row positions below (y 29, 66, 99, 136) place
            // its four rows.
            var lbl = new Label { Text="UNOS STAVKE", Location=new Point(8,5), AutoSize=true,
                ForeColor=Color.FromArgb(24,95,165), Font=new Font("Segoe UI",8.5f,FontStyle.Bold) };
            p.Controls.Add(lbl);

            // Pomoćni hint za tipke
            lblTipkaPomoc = new Label { Text="Enter → sljedeće   F2 konto   F3 komitent   F4 snimi   F6/F7 protukonto",
                Location=new Point(120,5), AutoSize=true, ForeColor=Color.FromArgb(105,115,130),
                Font=new Font("Segoe UI",8f) };
            // The hint lists the function keys handled by the field handlers and by
            // OnStavkaKeyDown.
            p.Controls.Add(lblTipkaPomoc);

            int y = 29;
            SFp(p,"Konto:", 8,y);
            txtKonto = new TextBox { Location=new Point(53,y), Width=100, Font=new Font("Consolas",10f) };
            // Konto i analitika: striktni unos. Prazno polje ne prelazi dalje; pronađen zapis ispunjava nazive.
            txtKonto.Leave += (s,e) => UcitajNazivKonta();
            // F2 opens the account lookup. Enter or Tab validates the account: an empty or unknown
            // account opens the lookup and keeps focus here, and a found one moves on to the
            // analytic-type dropdown.
            txtKonto.KeyDown += (s,e) =>
            {
                if (e.KeyCode == Keys.F2) { e.SuppressKeyPress=true; e.Handled=true; OtvoriLookupKonto(); }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    // Only the Enter key press is suppressed; Tab is left unsuppressed.
                    e.SuppressKeyPress = e.KeyCode == Keys.Return;
                    if (!UcitajNazivKonta()) { OtvoriLookupKonto(); return; }
                    FokusCombo(cmbAnTip);
                }
            };
            p.Controls.Add(txtKonto);
            // BtnL creates a "..." button, which is relabelled here as F2 and narrowed.
            var b1 = BtnL(p, 159, y); b1.Text="F2"; b1.Width=32; b1.Click += (s,e) => OtvoriLookupKonto();
            lblKontoNaziv = new Label { Location=new Point(198,y+2), Width=310, Height=22, AutoEllipsis=true,
                ForeColor=Color.FromArgb(24,95,165), Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            p.Controls.Add(lblKontoNaziv);

            // Tip komitenta: prikaži šifru i opis (inače se vidi samo opis).
            SFp(p,"Tip anal.:", 520,y);
            cmbAnTip = new ComboBox { Location=new Point(580,y), Width=205,
                DropDownStyle=ComboBoxStyle.DropDown,
                Font=new Font("Segoe UI",9f),
                AutoCompleteMode=AutoCompleteMode.SuggestAppend,
                AutoCompleteSource=AutoCompleteSource.ListItems };
            // Entering the combo opens its list at once so a type can be picked with the keyboard.
            cmbAnTip.Enter += (s,e) => { if (cmbAnTip.Enabled) cmbAnTip.DroppedDown = true; };
            // Choosing the "-- Bez analitike --" row, whose value " " trims to empty, skips the
            // partner code and goes straight to the debit amount.
            cmbAnTip.KeyDown += (s,e) => { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab) { e.SuppressKeyPress = e.KeyCode == Keys.Return;
                // Ako je komitent sintetički, preskoči šifru komitenta.
                if (string.IsNullOrEmpty(cmbAnTip.SelectedValue?.ToString().Trim() ?? ""))
                { txtDuguje.Focus(); txtDuguje.SelectAll(); }
                else { txtAnSifra.Focus(); txtAnSifra.SelectAll(); }
            } };
            p.Controls.Add(cmbAnTip);

            SFp(p,"Komitent:", 797,y);
            txtAnSifra = new TextBox { Location=new Point(860,y), Width=72, Font=new Font("Consolas",10f) };
            // Leave refreshes the partner name only. Validation happens on Enter or Tab.
            txtAnSifra.Leave += (s,e) => UcitajNazivAnalitike();
            txtAnSifra.KeyDown += (s,e) => {
                if (e.KeyCode == Keys.F3) { e.SuppressKeyPress=true; e.Handled=true; OtvoriLookupAnalitike(); }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = e.KeyCode == Keys.Return;
                    // The partner lookup opens when the code is empty, non-numeric or not found
                    // under the chosen type. With no type selected, validation passes.
                    if (!UcitajNazivAnalitike()) { OtvoriLookupAnalitike(); return; }
                    txtDuguje.Focus(); txtDuguje.SelectAll();
                }
            };
            p.Controls.Add(txtAnSifra);
            var b2 = BtnL(p, 938, y); b2.Text="F3"; b2.Width=32; b2.Click += (s,e) => OtvoriLookupAnalitike();
            lblAnNaziv = new Label { Location=new Point(976,y+2), Width=280, Height=22, AutoEllipsis=true,
                ForeColor=Color.FromArgb(24,95,165), Font=new Font("Segoe UI",9f,FontStyle.Bold) };
            p.Controls.Add(lblAnNaziv);

            y = 66;
            SFp(p,"Duguje:"    ,  8,y);
            txtDuguje = new TextBox { Location=new Point(58,y), Width=118, TextAlign=HorizontalAlignment.Right,
                Text="0.00", Font=new Font("Consolas",10f,FontStyle.Bold) };
            // Selecting the whole text lets typing replace the default "0.00".
            txtDuguje.GotFocus += (s,e) => txtDuguje.SelectAll();
            txtDuguje.KeyDown += (s,e) => { if (e.KeyCode==Keys.Return || e.KeyCode==Keys.Tab) { e.SuppressKeyPress = e.KeyCode==Keys.Return;
                // A positive debit zeroes the credit and jumps to the due date, so the line
                // carries an amount on one side only. A zero or negative debit goes to the credit
                // field instead.
                if (ParseDec(txtDuguje.Text)>0) { txtPotrazuje.Text="0.00"; dtpValuta.Focus(); }
                else { txtPotrazuje.Focus(); txtPotrazuje.SelectAll(); } } };
            p.Controls.Add(txtDuguje);

            SFp(p,"Potražuje:"  ,190,y);
            txtPotrazuje = new TextBox { Location=new Point(260,y), Width=118, TextAlign=HorizontalAlignment.Right,
                Text="0.00", Font=new Font("Consolas",10f,FontStyle.Bold) };
            txtPotrazuje.GotFocus += (s,e) => txtPotrazuje.SelectAll();
            // Credit is not cross-checked against debit here. DodajStavku rejects only the case
            // where both are zero.
            txtPotrazuje.KeyDown += (s,e) => { if (e.KeyCode==Keys.Return || e.KeyCode==Keys.Tab) { e.SuppressKeyPress = e.KeyCode == Keys.Return; dtpValuta.Focus(); } };
            p.Controls.Add(txtPotrazuje);

            SFp(p,"Valuta:"    ,392,y);
            // The due date defaults to 30 days from today and is reset to that by
            // PocistiStavkuFormu.
            dtpValuta = new DateTimePicker { Location=new Point(438,y), Width=108,
                Format=DateTimePickerFormat.Short, Value=DateTime.Today.AddDays(30) };
            dtpValuta.KeyDown += (s,e) => { if (e.KeyCode==Keys.Return || e.KeyCode==Keys.Tab) { e.SuppressKeyPress = e.KeyCode == Keys.Return; txtBrojDok.Focus(); txtBrojDok.SelectAll(); } };
            p.Controls.Add(dtpValuta);

            SFp(p,"Dokument:"  ,560,y);
            txtBrojDok = new TextBox { Location=new Point(625,y), Width=145, Font=new Font("Segoe UI",9f) };
            txtBrojDok.KeyDown += (s,e) => { if (e.KeyCode==Keys.Return || e.KeyCode==Keys.Tab) { e.SuppressKeyPress = e.KeyCode == Keys.Return; txtOpisStavke.Focus(); txtOpisStavke.SelectAll(); } };
            p.Controls.Add(txtBrojDok);

            SFp(p,"Opis:"      ,783,y);
            txtOpisStavke = new TextBox { Location=new Point(821,y), Width=260, Font=new Font("Segoe UI",9f) };
            // Enter in the description saves using the checkbox state. F4 in OnStavkaKeyDown
            // always asks for the automatic counter-line.
            txtOpisStavke.KeyDown += (s,e) => { if (e.KeyCode==Keys.Return) { e.SuppressKeyPress=true; SnimiStavkuIPromijeniStranu(chkAutoProtukonto.Checked); } };
            p.Controls.Add(txtOpisStavke);

            // ── Tabela protivkonta ──────────────────────────────────
            y = 99;
            // Counter-account strip. The values entered here are used only when a new line is
            // saved with automatic counter-posting.
            var pnlProtu = new Panel { Location=new Point(8,y-2), Width=1235, Height=34, BackColor=Color.FromArgb(244,248,253) };
            p.Controls.Add(pnlProtu);
            var lblProtu = new Label { Text="PROTUKONTIRANJE", Location=new Point(8,8), AutoSize=true,
                ForeColor=Color.FromArgb(65,85,115), Font=new Font("Segoe UI",8f,FontStyle.Bold) };
            pnlProtu.Controls.Add(lblProtu);
            var lblK = new Label { Text="Konto:", Location=new Point(122,8), AutoSize=true,
                Font=new Font("Segoe UI",8f) };
            pnlProtu.Controls.Add(lblK);
            txtProtuKonto = new TextBox { Location=new Point(166,5), Width=90, Font=new Font("Consolas",9f) };
            txtProtuKonto.KeyDown += (s,e) => {
                // F6 opens the account lookup for the counter account.
                if (e.KeyCode == Keys.F6) { e.SuppressKeyPress=true; OtvoriLookupProtuKonto(); }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = e.KeyCode == Keys.Return;
                    // Same rule as the main account: an empty or unknown account opens the lookup
                    // and keeps focus here.
                    if (!UcitajNazivProtuKonta()) { OtvoriLookupProtuKonto(); return; }
                    FokusCombo(cmbProtuAnTip);
                }
            };
            // Leave only refreshes the counter-account name and preset type.
            txtProtuKonto.Leave += (s,e) => UcitajNazivProtuKonta();
            pnlProtu.Controls.Add(txtProtuKonto);
            var b3 = new Button { Text="F6", Location=new Point(260,4), Width=32, Height=24,
                FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(230,238,250), Font=new Font("Segoe UI",7.5f) };
            b3.Click += (s,e) => OtvoriLookupProtuKonto();
            pnlProtu.Controls.Add(b3);
            lblProtuKontoNaziv = new Label { Location=new Point(297,8), Width=225, Height=20,
                AutoEllipsis=true, ForeColor=Color.FromArgb(24,95,165), Font=new Font("Segoe UI",8f,FontStyle.Bold) };
            pnlProtu.Controls.Add(lblProtuKontoNaziv);

            var lblT = new Label { Text="Tip:", Location=new Point(530,8), AutoSize=true, Font=new Font("Segoe UI",8f) };
            pnlProtu.Controls.Add(lblT);
            cmbProtuAnTip = new ComboBox { Location=new Point(560,5), Width=170,
                DropDownStyle=ComboBoxStyle.DropDown, Font=new Font("Segoe UI",8f),
                AutoCompleteMode=AutoCompleteMode.SuggestAppend, AutoCompleteSource=AutoCompleteSource.ListItems };
            // Opens the list on entry, like the main type combo.
            cmbProtuAnTip.Enter += (s,e) => { if (cmbProtuAnTip.Enabled) cmbProtuAnTip.DroppedDown = true; };
            cmbProtuAnTip.KeyDown += (s,e) => { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab) { e.SuppressKeyPress = e.KeyCode == Keys.Return;
                // A blank counter type has no partner code, so focus jumps directly to the save
                // button.
                if ((cmbProtuAnTip.SelectedValue?.ToString().Trim() ?? "").Length == 0) { btnDodajStavku?.Focus(); }
                else { txtProtuAnSifra.Focus(); txtProtuAnSifra.SelectAll(); }
            } };
            pnlProtu.Controls.Add(cmbProtuAnTip);

            var lblA = new Label { Text="Anal.:", Location=new Point(738,8), AutoSize=true, Font=new Font("Segoe UI",8f) };
            pnlProtu.Controls.Add(lblA);
            txtProtuAnSifra = new TextBox { Location=new Point(776,5), Width=66, Font=new Font("Consolas",9f) };
            txtProtuAnSifra.KeyDown += (s,e) => {
                if (e.KeyCode == Keys.F7) { e.SuppressKeyPress=true; OtvoriLookupProtuAnalitike(); }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    e.SuppressKeyPress = e.KeyCode == Keys.Return;
                    // An empty, non-numeric or unknown counter partner under a chosen type opens
                    // the lookup. Otherwise focus goes to the save button.
                    if (!UcitajNazivProtuAnalitike()) { OtvoriLookupProtuAnalitike(); return; }
                    btnDodajStavku?.Focus();
                }
            };
            txtProtuAnSifra.Leave += (s,e) => UcitajNazivProtuAnalitike();
            pnlProtu.Controls.Add(txtProtuAnSifra);
            var b4 = new Button { Text="F7", Location=new Point(846,4), Width=32, Height=24,
                FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(230,238,250), Font=new Font("Segoe UI",7.5f) };
            b4.Click += (s,e) => OtvoriLookupProtuAnalitike();
            pnlProtu.Controls.Add(b4);
            lblProtuAnNaziv = new Label { Location=new Point(883,8), Width=205, Height=20,
                AutoEllipsis=true, ForeColor=Color.FromArgb(24,95,165), Font=new Font("Segoe UI",8f,FontStyle.Bold) };
            pnlProtu.Controls.Add(lblProtuAnNaziv);

            // Checked by default. It decides whether saving a new line also produces the balancing
            // line on the opposite side.
            chkAutoProtukonto = new CheckBox { Text="Kreiraj automatski", Location=new Point(1090,6), Width=138,
                Checked=true, Font=new Font("Segoe UI",8f), ForeColor=Color.FromArgb(40,70,105) };
            pnlProtu.Controls.Add(chkAutoProtukonto);

            // Dugmad stavke
            y = 136;
            btnDodajStavku = Btn(p,"＋ Snimi stavku [F4]",
                Color.FromArgb(15,109,56),Color.White, 8,y,145,27);
            // The button passes the checkbox state, as Enter in the description field does.
            btnDodajStavku.Click += (s,e) => SnimiStavkuIPromijeniStranu(chkAutoProtukonto.Checked);
            btnBrisiStavku = Btn(p,"✕ Briši stavku",
                Color.FromArgb(163,45,45),Color.White, 160,y,110,27);
            btnBrisiStavku.Click += (s,e) => BrisiStavku();
            btnOcistiStavku = Btn(p,"↩ Nova/prazna",
                Color.FromArgb(100,100,100),Color.White, 277,y,110,27);
            // Discards the edited or selected line and returns to the account field. The next save
            // inserts a new line because _aktRbr is reset.
            btnOcistiStavku.Click += (s,e) => { PocistiStavkuFormu(); txtKonto.Focus(); };

            var lblTip = new Label { Text="F2 Konto · F3 Komitent · F6 Protukonto · F7 Protu analitika · F4 Snimi",
                Location=new Point(405,y+5), AutoSize=true, ForeColor=Color.FromArgb(110,120,135),
                Font=new Font("Segoe UI",8.5f) };
            p.Controls.Add(lblTip);

            // Globalne tipke za formu stavke
            this.KeyDown -= OnStavkaKeyDown;
            // Removing the handler before adding it keeps a single subscription if this builder
            // ever runs again.
            this.KeyDown += OnStavkaKeyDown;
        }

        /// <summary>
        /// Focuses the combo and opens its list only when it is enabled. A locked order's combos
        /// stay closed.
        /// </summary>
        private void FokusCombo(ComboBox cmb)
        {
            cmb.Focus();
            if (cmb.Enabled) cmb.DroppedDown = true;
        }

        /// <summary>
        /// The lookup is seeded with the typed text. Only an OK result with a selected row changes
        /// the account; the name is then refreshed and focus moves to the type combo.
        /// </summary>
        private void OtvoriLookupKonto()
        {
            var f = FrmLookup.ZaKonto(txtKonto.Text.Trim());
            if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
            {
                txtKonto.Text = f.OdabraniRed["Konto"].ToString().Trim();
                UcitajNazivKonta();
                FokusCombo(cmbAnTip);
            }
        }

        /// <summary>
        /// An empty selected type is passed as null, so the lookup is not limited to one type.
        /// </summary>
        private void OtvoriLookupAnalitike()
        {
            string tipKom = cmbAnTip.SelectedValue?.ToString().Trim() ?? "";
            var f = FrmLookup.ZaKomitenta(tipKom.Length > 0 ? tipKom : null, txtAnSifra.Text.Trim());
            if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
            {
                string izabraniTip = f.OdabraniRed["TIP"].ToString().Trim();
                // Sets the combo to the type of the picked partner before writing its code, so the
                // name lookup below uses the matching TIP.
                foreach (DataRowView it in cmbAnTip.Items)
                    if (it.Row["TIP"].ToString().Trim() == izabraniTip) { cmbAnTip.SelectedItem = it; break; }
                txtAnSifra.Text = f.OdabraniRed["SIFRA"].ToString();
                UcitajNazivAnalitike();
                txtDuguje.Focus(); txtDuguje.SelectAll();
            }
        }

        /// <summary>
        /// Saves the current line and, for a newly inserted line, handles the opposite side. With a
        /// counter account and automatic mode on, it saves a second line with the amount on the
        /// other side. With automatic mode on but no counter account, it prefills the form with the
        /// swapped amount for the user to enter an account.
        /// </summary>
        private void SnimiStavkuIPromijeniStranu(bool automatskoProtukontiranje)
        {
            // Does nothing outside draft state.
            if (_status != "N") return;
            // All form values are captured before DodajStavku, because a successful save clears
            // the form through PocistiStavkuFormu.
            decimal duguje = ParseDec(txtDuguje.Text);
            decimal pot = ParseDec(txtPotrazuje.Text);
            string opis = txtOpisStavke.Text;
            string dok = txtBrojDok.Text;
            DateTime valuta = dtpValuta.Value;
            // Captured before saving because PocistiStavkuFormu sets _aktRbr back to -1, which
            // would hide that this was an edit.
            bool update = _aktRbr > 0;

            // Counter-account inputs are captured for the same reason, since PocistiStavkuFormu
            // also empties them.
            string protuKonto = txtProtuKonto?.Text.Trim() ?? "";
            // A null selection yields " ", which no trimmed TIP equals. The loop below then leaves
            // the combo as UcitajNazivKonta preset it.
            string protuTip = cmbProtuAnTip?.SelectedValue?.ToString().Trim() ?? " ";
            string protuSifraStr = txtProtuAnSifra?.Text.Trim() ?? "";
            int protuSifra = 0;
            // A non-numeric counter partner code leaves protuSifra at 0, which later becomes an
            // empty code.
            int.TryParse(protuSifraStr, out protuSifra);

            // Snimi trenutnu (aktivnu) stranu bez brisanja polja
            DodajStavku();

            // The method stops after editing an existing line, after a cancelled or failed save,
            // or when no header exists. Only a freshly inserted line gets a counter-line.
            if (_aktBrNal <= 0 || update || !_stavkaSnimljena) return;

            if (automatskoProtukontiranje && !string.IsNullOrWhiteSpace(protuKonto))
            {
                // DodajStavku accepts negative amounts, for example debit -50 with credit 0. Such
                // a line is saved but skips both counter-line branches because neither amount is
                // positive.
                if (duguje > 0 || pot > 0)
                {
                    // Protiv stranu (upisani protivkonto) snimi automatski
                    txtKonto.Text = protuKonto;
                    UcitajNazivKonta();

                    if (cmbAnTip != null)
                    {
                        foreach (DataRowView it in cmbAnTip.Items)
                            if (it.Row["TIP"].ToString().Trim() == protuTip) { cmbAnTip.SelectedItem = it; break; }
                    }
                    // A code of 0, whether unparsed or not entered, becomes an empty partner code.
                    txtAnSifra.Text = protuSifra > 0 ? protuSifra.ToString() : "";
                    UcitajNazivAnalitike();

                    txtOpisStavke.Text = opis;
                    txtBrojDok.Text = dok;
                    dtpValuta.Value = valuta;

                    // Sides are swapped. For example, debit 100.00 on the first line produces
                    // credit 100.00 on the counter account, and the two lines net to zero.
                    if (duguje > 0) 
                    {
                        txtDuguje.Text = "0.00";
                        // F2 formatting follows the current culture and may write a comma.
                        // ParseDec turns it back into a dot when the line is saved.
                        txtPotrazuje.Text = duguje.ToString("F2");
                    }
                    else
                    {
                        txtPotrazuje.Text = "0.00";
                        txtDuguje.Text = pot.ToString("F2");
                    }

                    // Forces DodajStavku to insert the counter-line as a new rbr instead of
                    // updating the first one.
                    _aktRbr = -1; // Nova stavka
                    DodajStavku(); // Ovdje se dinamički mjenja protiv strana u suprotnu
                    // Clears the counter-account strip too, so the next line starts fully empty.
                    PocistiStavkuFormu();
                    txtKonto.Focus();
                    return;
                }
            }

            // Bez upisanog protukonta: pripremi suprotnu stranu za ručni unos konta
            if (automatskoProtukontiranje)
            {
                // With no counter account, the description, document and due date are restored and
                // the amount is swapped. The account is cleared below, so the next save posts the
                // balancing line on an account the user types.
                if (duguje > 0 || pot > 0)
                {
                    txtOpisStavke.Text = opis;
                    txtBrojDok.Text = dok;
                    dtpValuta.Value = valuta;

                    if (duguje > 0) 
                    {
                        txtDuguje.Text = "0.00";
                        txtPotrazuje.Text = duguje.ToString("F2");
                    }
                    else
                    {
                        txtPotrazuje.Text = "0.00";
                        txtDuguje.Text = pot.ToString("F2");
                    }
                }
            }
            // Common tail: clears the account and partner and resets _aktRbr so the next save
            // inserts. Amounts and texts are left as prepared above, or as DodajStavku already
            // cleared them.
            txtKonto.Text = "";
            lblKontoNaziv.Text = "";
            _aktRbr = -1;
            if (cmbAnTip?.Items.Count > 0) cmbAnTip.SelectedIndex = 0;
            txtAnSifra.Text = "";
            lblAnNaziv.Text = "";
            txtKonto.Focus();
        }

        /// <summary>
        /// Form-level function keys that work through KeyPreview. It returns at once for events
        /// already marked handled and in any non-draft state, so lookups and saving are blocked on
        /// locked orders. F4 always requests the automatic counter-line.
        /// </summary>
        private void OnStavkaKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || _status != "N") return;
            if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; OtvoriLookupKonto(); }
            else if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; OtvoriLookupAnalitike(); }
            else if (e.KeyCode == Keys.F4) { e.SuppressKeyPress = true; SnimiStavkuIPromijeniStranu(true); }
            else if (e.KeyCode == Keys.F6) { e.SuppressKeyPress = true; OtvoriLookupProtuKonto(); }
            else if (e.KeyCode == Keys.F7) { e.SuppressKeyPress = true; OtvoriLookupProtuAnalitike(); }
        }

        // ==========================================================
        // UCITAJ / NOVI
        // ==========================================================
        private void UcitajNalog(int brnal)
        {
            // Failures are shown as a message and leave the form as it was.
            try
            {
                // Without the STATUS column every order is read as 'N', so it appears as a draft.
                string stSel = _imaErpKolone ? "STATUS" : "'N' AS STATUS";
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT BRNAL,DATUM,TIPNAL,OPIS,ISNULL(NAPOMENA,'') NAPOMENA," + stSel +
                    " FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", brnal));
                // An order number that is not found falls back to a blank new order.
                if (dt.Rows.Count == 0)
                { MessageBox.Show($"Nalog br. {brnal} nije pronađen."); NoviNalog(); return; }

                var r = dt.Rows[0];
                _aktBrNal = brnal; _aktRbr = -1;
                txtBrNal.Text = brnal.ToString();
                txtBrNal.BackColor = Color.FromArgb(240,244,250);
                // A NULL date keeps the picker's current value.
                if (r["DATUM"] != DBNull.Value) dtpDatumNal.Value = Convert.ToDateTime(r["DATUM"]);
                string tip = r["TIPNAL"]?.ToString()?.Trim() ?? "";
                // Trimmed exact match against the fixed type list. An unknown type leaves the
                // previous selection.
                int idx = cmbTipNal.Items.IndexOf(tip);
                if (idx >= 0) cmbTipNal.SelectedIndex = idx;
                txtOpisNal.Text  = r["OPIS"]?.ToString() ?? "";
                txtNapomena.Text = r["NAPOMENA"]?.ToString() ?? "";
                // A NULL status is treated as posted ("K"), so such an order is locked and offered
                // for reversal.
                PostaviBadge(r["STATUS"] == DBNull.Value ? "K" : r["STATUS"].ToString().Trim());

                // Lines are loaded before the form is cleared. Rebinding the grid can select its
                // first row and, through OnStavkaSel, set _aktRbr; clearing afterwards keeps the
                // next save from overwriting that row.
                UcitajStavke(brnal);
                PocistiStavkuFormu();
                this.Text = $"Knjiženje naloga #{brnal}";
            }
            catch (Exception ex) { MessageBox.Show("Greška otvaranja naloga: " + ex.Message); }
        }

        private void UcitajStavke(int brnal)
        {
            // Any failure shows a message and leaves the totals label unchanged.
            try
            {
                // The LEFT JOINs keep lines whose account or partner has no matching row. Their
                // names come out empty.
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.rbr AS [Rbr], gk.konto AS [Konto], k.opis AS [Opis konta],
    gk.TipAnalitike AS [Tip], gk.analitika AS [Analitika],
    ISNULL(km.NAZ1,'') AS [Naziv anal.],
    gk.duguje AS [Duguje], gk.potrazuje AS [Potražuje],
    gk.brojdok AS [Br.dok.], gk.opis AS [Opis], gk.valuta AS [Valuta]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k      ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE gk.brnal=@b ORDER BY gk.rbr", P("@b", brnal));

                // Setting DataSource to null before the new table forces the grid to regenerate
                // its columns.
                gridStavke.DataSource = null;
                gridStavke.DataSource = dt;
                // Column styling is wrapped separately so that a missing column does not stop the
                // totals below.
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

                // Totals are summed from the loaded rows, with NULL amounts counting as zero.
                decimal d = 0, p = 0;
                foreach (DataRow rr in dt.Rows)
                {
                    d += rr["Duguje"]   == DBNull.Value ? 0 : Convert.ToDecimal(rr["Duguje"]);
                    p += rr["Potražuje"]== DBNull.Value ? 0 : Convert.ToDecimal(rr["Potražuje"]);
                }
                // The tolerance is under one cent. For example, D 100.00 and P 100.004 count as
                // balanced, while D 100.00 and P 99.99 show a difference of 0.01 and block
                // posting.
                bool balans = Math.Abs(d - p) < 0.01m;
                lblSaldo.Text = $"  D: {d:#,##0.00}   P: {p:#,##0.00}   " +
                    (balans ? "✔ Uravnotežen — može se knjižiti" : $"✕ Razlika: {Math.Abs(d-p):#,##0.00} — knjiženje BLOKIRANO");
                lblSaldo.ForeColor = balans ? Color.FromArgb(150,230,150) : Color.FromArgb(255,170,120);
                // Only drafts are affected. An empty order is never postable, even though 0
                // against 0 balances.
                if (_status=="N")
                    btnKnjiziTs.Enabled = balans && dt.Rows.Count > 0 && _aktBrNal>0;
            }
            catch (Exception ex) { MessageBox.Show("Greška stavke: " + ex.Message); }
        }

        /// <summary>
        /// Copies the selected grid row into the line form. _aktRbr is set first, so a later save
        /// updates this row. Exceptions are swallowed, which can leave the form partly filled.
        /// </summary>
        private void OnStavkaSel()
        {
            // Skips grids with no bound columns, for example right after DataSource was set to
            // null.
            if (gridStavke.SelectedRows.Count == 0 || !gridStavke.Columns.Contains("Rbr")) return;
            var row = gridStavke.SelectedRows[0];
            try
            {
                _aktRbr          = Convert.ToInt32(row.Cells["Rbr"].Value);
                txtKonto.Text    = row.Cells["Konto"].Value?.ToString()?.Trim() ?? "";
                UcitajNazivKonta();
                string tip = row.Cells["Tip"].Value?.ToString()?.Trim() ?? "";
                // The row's own TIP overrides any type that UcitajNazivKonta preset from the
                // account.
                foreach (DataRowView it in cmbAnTip.Items)
                    if (it.Row["TIP"].ToString().Trim() == tip) { cmbAnTip.SelectedItem = it; break; }
                // An analytic code of 0 or NULL is shown as an empty field.
                int aSifra = row.Cells["Analitika"].Value == DBNull.Value ? 0 : Convert.ToInt32(row.Cells["Analitika"].Value);
                txtAnSifra.Text  = aSifra > 0 ? aSifra.ToString() : "";
                UcitajNazivAnalitike();
                txtDuguje.Text   = Convert.ToDecimal(row.Cells["Duguje"].Value ?? 0).ToString("F2");
                txtPotrazuje.Text= Convert.ToDecimal(row.Cells["Potražuje"].Value ?? 0).ToString("F2");
                txtBrojDok.Text  = row.Cells["Br.dok."].Value?.ToString() ?? "";
                txtOpisStavke.Text = row.Cells["Opis"].Value?.ToString() ?? "";
                // A NULL due date keeps the picker's current value.
                if (row.Cells["Valuta"].Value != DBNull.Value)
                    dtpValuta.Value = Convert.ToDateTime(row.Cells["Valuta"].Value);
            }
            catch { }
        }

        // ==========================================================
        // NOVI NALOG
        // ==========================================================
        private void NoviNalog()
        {
            // Resetting both keys makes the next save create a new header and the next line an
            // insert.
            _aktBrNal = -1; _aktRbr = -1;
            txtBrNal.Text = "(auto)"; txtBrNal.BackColor = Color.FromArgb(255,255,200);
            txtOpisNal.Clear(); txtNapomena.Clear(); cmbTipNal.SelectedIndex = 0;
            // If the working year differs from the calendar year, the date defaults to the first
            // day of January of the working year. Otherwise it defaults to today.
            try { dtpDatumNal.Value = DateTime.Today.Year == _poslovnaGodina ? DateTime.Today : new DateTime(_poslovnaGodina,1,1); }
            catch { }
            gridStavke.DataSource = null; lblSaldo.Text = "";
            // The badge is set after _aktBrNal is reset, so delete and post start disabled.
            PostaviBadge("N");
            PocistiStavkuFormu();
            txtOpisNal.Focus();
        }

        // ==========================================================
        // SNIMI NACRT NALOGA
        // ==========================================================
        private int RezervisiIUpisiHeader(bool noviRed)
        {
            // One connection and transaction cover both reserving the number and writing the
            // header.
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    int brnal;
                    if (noviRed)
                    {
                        // TABLOCKX with HOLDLOCK keeps an exclusive table lock until commit, so
                        // two concurrent saves cannot compute the same MAX+1. An empty table
                        // yields 1.
                        using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX, HOLDLOCK)", conn, tran))
                            brnal = Convert.ToInt32(cmd.ExecuteScalar());

                        // With the extended schema, a new header also records status 'N', the
                        // creating user and the creation time. SYNC always starts at 0.
                        string kolone = "BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC" +
                            (_imaErpKolone ? ",STATUS,KREIRAO,DATUMKREIRANJA" : "");
                        string vals   = "@b,@d,@o,@t,@n,0" +
                            (_imaErpKolone ? ",'N',@ko,@dk" : "");
                        using (var cmd = new SqlCommand($"INSERT INTO dbo.OpisNaloga({kolone}) VALUES({vals})", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b",  brnal));
                            cmd.Parameters.Add(P("@d",  dtpDatumNal.Value.Date));
                            cmd.Parameters.Add(P("@o",  txtOpisNal.Text));
                            cmd.Parameters.Add(P("@t",  cmbTipNal.Text));
                            // A blank note is stored as NULL rather than as an empty string.
                            cmd.Parameters.Add(P("@n",  string.IsNullOrWhiteSpace(txtNapomena.Text) ? DBNull.Value : txtNapomena.Text));
                            if (_imaErpKolone)
                            {
                                cmd.Parameters.Add(P("@ko", AppHelper.AktivniKorisnik()));
                                cmd.Parameters.Add(P("@dk", DateTime.Now));
                            }
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // The update path keeps the existing number and leaves the status and
                        // creator columns untouched, while resetting SYNC to 0.
                        brnal = _aktBrNal;
                        string set = "DATUM=@d,OPIS=@o,TIPNAL=@t,NAPOMENA=@n,SYNC=0";
                        using (var cmd = new SqlCommand($"UPDATE dbo.OpisNaloga SET {set} WHERE BRNAL=@b", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b", brnal));
                            cmd.Parameters.Add(P("@d", dtpDatumNal.Value.Date));
                            cmd.Parameters.Add(P("@o", txtOpisNal.Text));
                            cmd.Parameters.Add(P("@t", cmbTipNal.Text));
                            cmd.Parameters.Add(P("@n", string.IsNullOrWhiteSpace(txtNapomena.Text) ? DBNull.Value : txtNapomena.Text));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                    return brnal;
                }
                catch { tran.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Saves the header as a draft, with the permission Create for a new order and Edit for an
        /// existing one. It requires a description. DodajStavku also calls it when a line is
        /// entered before the header exists.
        /// </summary>
        private void SnimiNacrt()
        {
            if (!UserAccess.Check(_aktBrNal <= 0 ? "Create" : "Edit")) return;
            if (_status != "N")
            { MessageBox.Show("Knjižen nalog se ne može mijenjati. Koristite Storno."); return; }
            if (string.IsNullOrWhiteSpace(txtOpisNal.Text))
            { MessageBox.Show("Unesite opis naloga!"); return; }
            try
            {
                bool noviRed = _aktBrNal <= 0;
                int brnal = RezervisiIUpisiHeader(noviRed);
                _aktBrNal = brnal; txtBrNal.Text = brnal.ToString();
                txtBrNal.BackColor = Color.FromArgb(240,244,250);
                AppHelper.UpisRegLog($"Nalog {brnal} snimljen (nacrt)");
                // Called again now that _aktBrNal is positive, so delete and post become
                // available.
                PostaviBadge("N");
                this.Text = $"Knjiženje naloga #{brnal}";
                // Reloading the lines recalculates the balance and may disable posting again for
                // an empty or unbalanced order.
                UcitajStavke(brnal);
            }
            catch (Exception ex) { MessageBox.Show("Greška snimanja: " + ex.Message); }
        }

        // ==========================================================
        // KNJIŽI NALOG — validira, zaključava, upisuje tragove
        // ==========================================================
        private void KnjiziNalog()
        {
            // Posting is checked against the "Create" permission.
            if (!UserAccess.Check("Create")) return;
            if (_aktBrNal <= 0) { MessageBox.Show("Nalog nije snimljen kao nacrt."); return; }
            // Posting needs the STATUS column. Without it the user is pointed to the upgrade
            // script.
            if (!_imaErpKolone)
            { MessageBox.Show("Baza nije nadograđena — pokrenite sql/upgrade_knjizenje_naloga.sql da omogućite knjiženje."); return; }

            // Totals and line count are recomputed in the database instead of being taken from the
            // grid.
            var dt = DatabaseManager.Instance.IzvrsiUpit(
                "SELECT ISNULL(SUM(duguje),0) D, ISNULL(SUM(potrazuje),0) P, COUNT(*) C " +
                "FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", _aktBrNal));
            decimal d = Convert.ToDecimal(dt.Rows[0]["D"]);
            decimal p = Convert.ToDecimal(dt.Rows[0]["P"]);
            if (Convert.ToInt32(dt.Rows[0]["C"]) == 0)
            { MessageBox.Show("Nalog nema nijednu stavku."); return; }
            // Uses the same under-one-cent tolerance as the grid balance display.
            if (Math.Abs(d - p) >= 0.01m)
            { MessageBox.Show("Nalog NIJE uravnotežen (D≠P). Knjiženje nije moguće dok razlika ne bude 0."); return; }

            var ok = MessageBox.Show(
                $"Nalog br. {_aktBrNal} će biti KNJIŽEN i ZAKLJUČAN.\n" +
                "Nakon knjiženja stavke se više ne mogu mijenjati ni brisati — ispravka je moguća samo stornom.\n\nNastaviti?",
                "Potvrda knjiženja", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (ok != DialogResult.Yes) return;

            try
            {
                // Only the status, the posting user and the posting time change. The lines
                // themselves are not rewritten.
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "UPDATE dbo.OpisNaloga SET STATUS='K', KNJIZIOKORISNIK=@k, DATUMKNJIZENJA=@d WHERE BRNAL=@b",
                    P("@b", _aktBrNal), P("@k", AppHelper.AktivniKorisnik()), P("@d", DateTime.Now));
                AppHelper.UpisRegLog($"Nalog {_aktBrNal} KNJIŽEN");
                // Reloading shows the K badge, which locks all editing and enables reversal.
                UcitajNalog(_aktBrNal);
            }
            catch (Exception ex) { MessageBox.Show("Greška knjiženja: " + ex.Message); }
        }

        // ==========================================================
        // STORNO — namjesti naloga s obrnutim stavkama, označi original
        // ==========================================================
        private void StorniNalog()
        {
            // Reversal has its own permission, separate from Create and Edit.
            if (!UserAccess.Check("Storno")) return;
            if (_aktBrNal <= 0 || _status != "K")
            { MessageBox.Show("Storno je moguć samo za knjižen nalog."); return; }

            var ok = MessageBox.Show(
                $"Kreirati storno (protuknjiženje) za nalog br. {_aktBrNal}?\n\n" +
                "Biće kreiran NOVI nalog sa svim stavkama u obrnutom smjeru (D↔P).\n" +
                $"Originalni nalog br. {_aktBrNal} ostaje sačuvan radi revizijskog traga.",
                "Potvrda storna", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;

            // The new header, the reversed lines and the marking of the original share one
            // transaction, so a failure leaves nothing partial.
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tran = conn.BeginTransaction())
            {
                try
                {
                    int novi;
                    // Same number reservation under an exclusive table lock as the draft header
                    // save.
                    using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH (TABLOCKX, HOLDLOCK)", conn, tran))
                        novi = Convert.ToInt32(cmd.ExecuteScalar());

                    // With the extended schema, the reversal header is written directly as posted
                    // 'K', with STORNOVEZA pointing back to the original order.
                    string kolone = "BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC" + (_imaErpKolone ? ",STATUS,KREIRAO,DATUMKREIRANJA,KNJIZIOKORISNIK,DATUMKNJIZENJA,STORNOVEZA" : "");
                    string vals   = "@b,@d,@o,@t,@n,0" + (_imaErpKolone ? ",'K',@ko,@dk,@ko,@dk,@sv" : "");
                    using (var cmd = new SqlCommand($"INSERT INTO dbo.OpisNaloga({kolone}) VALUES({vals})", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b",  novi));
                        // The reversal is dated today, not on the original order date.
                        cmd.Parameters.Add(P("@d",  DateTime.Today));
                        cmd.Parameters.Add(P("@o",  $"STORNO naloga br. {_aktBrNal} — {txtOpisNal.Text}"));
                        cmd.Parameters.Add(P("@t",  cmbTipNal.Text));
                        cmd.Parameters.Add(P("@n",  "Automatsko protuknjiženje"));
                        if (_imaErpKolone)
                        {
                            cmd.Parameters.Add(P("@ko", AppHelper.AktivniKorisnik()));
                            cmd.Parameters.Add(P("@dk", DateTime.Now));
                            cmd.Parameters.Add(P("@sv", _aktBrNal));
                        }
                        cmd.ExecuteNonQuery();
                    }

                    // Obrnute stavke: duguje<->potrazuje
                    DataTable stav;
                    using (var cmd = new SqlCommand("SELECT * FROM dbo.GlavnaKnjiga WHERE brnal=@b ORDER BY rbr", conn, tran))
                    {
                        cmd.Parameters.Add(P("@b", _aktBrNal));
                        using (var ad = new SqlDataAdapter(cmd)) { stav = new DataTable(); ad.Fill(stav); }
                    }
                    int rbr = 1;
                    foreach (DataRow sr in stav.Rows)
                    {
                        // Lines are renumbered from 1 in the original rbr order. For example,
                        // original rbr 1, 3, 4 become 1, 2, 3. Payment flags take the same initial
                        // values as a newly entered line.
                        using (var cmd = new SqlCommand(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@b,@rbr,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v,0,0,1,0)", conn, tran))
                        {
                            cmd.Parameters.Add(P("@b",  novi));
                            cmd.Parameters.Add(P("@rbr",rbr++));
                            cmd.Parameters.Add(P("@dn", DateTime.Today));
                            cmd.Parameters.Add(P("@k",  sr["konto"]));
                            cmd.Parameters.Add(P("@ta", sr["TipAnalitike"]));
                            cmd.Parameters.Add(P("@a",  sr["analitika"]));
                            // OBRNUTO
                            cmd.Parameters.Add(P("@d",  sr["potrazuje"]));
                            cmd.Parameters.Add(P("@p",  sr["duguje"]));
                            cmd.Parameters.Add(P("@bd", sr["brojdok"]));
                            cmd.Parameters.Add(P("@o",  "STORNO: " + sr["opis"]?.ToString()));
                            // A missing due date is replaced by today.
                            cmd.Parameters.Add(P("@v",  sr["valuta"] == DBNull.Value ? DateTime.Today : sr["valuta"]));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Označi original kao storniran
                    if (_imaErpKolone)
                    {
                        // Marks the original as 'S' and links it to the new number. Together with
                        // the new header's STORNOVEZA, this links the two orders both ways.
                        using (var cmd = new SqlCommand("UPDATE dbo.OpisNaloga SET STATUS='S', STORNOVEZA=@nb WHERE BRNAL=@b", conn, tran))
                        { cmd.Parameters.Add(P("@nb", novi)); cmd.Parameters.Add(P("@b", _aktBrNal)); cmd.ExecuteNonQuery(); }
                    }

                    tran.Commit();
                    AppHelper.UpisRegLog($"Storno naloga {_aktBrNal} -> novi nalog {novi}");
                    MessageBox.Show($"Storno kreiran kao nalog br. {novi}.");
                    // Reloads the original, which now shows as reversed with all actions locked.
                    UcitajNalog(_aktBrNal);
                }
                catch (Exception ex) { tran.Rollback(); MessageBox.Show("Greška storna: " + ex.Message); }
            }
        }

        // ==========================================================
        // BRISI NACRT — samo ako je status N
        // ==========================================================
        private void BrisiNacrt()
        {
            // Deletion is allowed only for a saved draft. Posted orders must be reversed instead.
            if (!UserAccess.Check("Edit")) return;
            if (_aktBrNal <= 0) { MessageBox.Show("Odaberite nalog!"); return; }
            if (_status != "N")
            { MessageBox.Show("Knjižen nalog se ne briše — koristite Storno da sačuvate revizijski trag."); return; }

            if (MessageBox.Show($"Brisati NACRT naloga br. {_aktBrNal} sa svim stavkama?",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            try
            {
                // Lines are deleted before their header.
                DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", _aktBrNal));
                DatabaseManager.Instance.IzvrsiNaredbu("DELETE FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", _aktBrNal));
                AppHelper.UpisRegLog($"Nacrt naloga {_aktBrNal} obrisan");
                // Keys and grid are reset here, and NoviNalog then prepares a blank order.
                _aktBrNal = -1;
                _aktRbr = -1; gridStavke.DataSource = null; lblSaldo.Text = "";
                NoviNalog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ==========================================================
        // DODAJ/UCITAJ STAVKU
        // ==========================================================
        private void DodajStavku()
        {
            // Cleared first so that every early return below reports to the caller that nothing
            // was saved.
            _stavkaSnimljena = false;
            if (!UserAccess.Check(_aktBrNal <= 0 ? "Create" : "Edit")) return;
            // Refuses changes to a saved order that is not a draft.
            if (_status != "N" && _aktBrNal > 0)
            { MessageBox.Show("Nalog je knjižen — stavke se ne mogu mijenjati."); return; }

            // If the header is unsaved, the user is offered a draft save. Declining, or a failed
            // save such as one with an empty description, returns without saving the line.
            if (_aktBrNal <= 0)
            {
                if (MessageBox.Show("Nalog nije snimljen. Snimiti ga sada kao nacrt?",
                    "Potvrda", MessageBoxButtons.YesNo) == DialogResult.Yes) SnimiNacrt();
                if (_aktBrNal <= 0) return;
            }
            if (string.IsNullOrWhiteSpace(txtKonto.Text)) { MessageBox.Show("Unesite konto!"); return; }
            decimal duguje     = ParseDec(txtDuguje.Text);
            decimal potrazuje  = ParseDec(txtPotrazuje.Text);
            // Only both amounts being zero is rejected. Negative values and amounts on both sides
            // pass.
            if (duguje == 0 && potrazuje == 0) { MessageBox.Show("Duguje ili Potražuje mora biti > 0!"); return; }

            // A blank or missing type is stored as a single space.
            string tipKom = cmbAnTip.SelectedValue?.ToString().Trim() ?? " ";
            if (tipKom.Length == 0) tipKom = " ";
            int analSif = 0;
            // A non-numeric partner code is stored as 0.
            if (!string.IsNullOrWhiteSpace(txtAnSifra.Text))
                int.TryParse(txtAnSifra.Text.Trim(), out analSif);

            // The line date comes from the header as stored in the database, not from the picker.
            // An unsaved change to the date is not applied, and today is used if no header row is
            // found.
            var dtN = DatabaseManager.Instance.IzvrsiUpit(
                "SELECT DATUM FROM dbo.OpisNaloga WHERE BRNAL=@b", P("@b", _aktBrNal));
            DateTime datNal = dtN.Rows.Count > 0 ? Convert.ToDateTime(dtN.Rows[0][0]) : DateTime.Today;

            try
            {
                if (_aktRbr > 0)
                {
                    // Updates the line in place without changing its datnal. The account is
                    // right-padded to nine characters, matching the padded lookups; for example,
                    // "4320" is written with five trailing spaces.
                    DatabaseManager.Instance.IzvrsiNaredbu(@"
UPDATE dbo.GlavnaKnjiga SET konto=@k,TipAnalitike=@ta,analitika=@a,
    duguje=@d,potrazuje=@p,brojdok=@bd,opis=@o,valuta=@v
WHERE brnal=@b AND rbr=@r",
                        P("@b",  _aktBrNal), P("@r", _aktRbr),
                        P("@k",  txtKonto.Text.Trim().PadRight(9)),
                        P("@ta", tipKom), P("@a",  analSif),
                        P("@d",  duguje), P("@p",  potrazuje),
                        P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text),
                        P("@v",  dtpValuta.Value.Date));
                }
                else
                {
                    // The next rbr is the order's highest rbr plus one, so the first line of an
                    // order gets 1.
                    var dtR = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT ISNULL(MAX(rbr),0)+1 FROM dbo.GlavnaKnjiga WHERE brnal=@b", P("@b", _aktBrNal));
                    int noviRbr = Convert.ToInt32(dtR.Rows[0][0]);
                    // New lines start with the payment flags 0, 0, 1, 0, the same values the
                    // reversal uses.
                    DatabaseManager.Instance.IzvrsiNaredbu(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@b,@rbr,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v,0,0,1,0)",
                        P("@b",  _aktBrNal), P("@rbr", noviRbr), P("@dn", datNal),
                        P("@k",  txtKonto.Text.Trim().PadRight(9)),
                        P("@ta", tipKom), P("@a",  analSif),
                        P("@d",  duguje), P("@p",  potrazuje),
                        P("@bd", txtBrojDok.Text), P("@o", txtOpisStavke.Text),
                        P("@v",  dtpValuta.Value.Date));
                }
                _stavkaSnimljena = true;
                // The log shows rbr 0 for an inserted line and the real rbr for an update.
                AppHelper.UpisRegLog($"Stavka nalog {_aktBrNal} rbr {(_aktRbr > 0 ? _aktRbr : 0)}");
                // The reload refreshes the totals and the post button, then the form is cleared
                // for the next line.
                UcitajStavke(_aktBrNal);
                PocistiStavkuFormu();
                txtKonto.Focus();
            }
            catch (Exception ex) { MessageBox.Show("Greška stavka: " + ex.Message); }
        }

        /// <summary>
        /// Deletes the line selected in the grid, which requires a draft order and a positive
        /// _aktRbr. Remaining lines keep their rbr values.
        /// </summary>
        private void BrisiStavku()
        {
            if (!UserAccess.Check("Edit")) return;
            if (_status != "N") { MessageBox.Show("Nalog je knjižen — stavke se ne mogu brisati."); return; }
            if (_aktBrNal <= 0 || _aktRbr <= 0) { MessageBox.Show("Kliknite na stavku u gridu stavki!"); return; }
            if (MessageBox.Show($"Brisati stavku rbr {_aktRbr}?", "Potvrda", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@b AND rbr=@r",
                    P("@b", _aktBrNal), P("@r", _aktRbr));
                UcitajStavke(_aktBrNal);
                PocistiStavkuFormu();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ==========================================================
        // POMOCNE METODE
        // ==========================================================
        private bool KolonaPostoji(string tabela, string kolona)
        {
            // Checks sys.columns for the column on the table, resolved as "dbo." plus the table
            // name.
            var dt = DatabaseManager.Instance.IzvrsiUpit(
                "SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@k",
                P("@t", "dbo." + tabela), P("@k", kolona));
            return dt.Rows.Count > 0;
        }

        /// <summary>
        /// Builds one table with a leading blank row and all partner types. It binds that table to
        /// the line combo and a copy to the counter combo.
        /// </summary>
        private void PuniCmbAnTip()
        {
            var dtN = new DataTable();
            dtN.Columns.Add("TIP"); dtN.Columns.Add("OPIS");
            // The " " value of this row trims to empty, which every caller reads as "no partner
            // analytic".
            dtN.Rows.Add(" ", "-- Bez analitike --");
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TIP, TIP+' - '+OPIS AS OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                foreach (DataRow r in dt.Rows) dtN.Rows.Add(r["TIP"].ToString(), r["OPIS"].ToString());
            }
            catch { }
            cmbAnTip.DataSource = dtN; cmbAnTip.DisplayMember = "OPIS"; cmbAnTip.ValueMember = "TIP";
            if (cmbProtuAnTip != null)
            {
                // A copy is used so each combo gets its own currency position. Binding the same
                // table twice would make a selection in one combo move the other.
                cmbProtuAnTip.DataSource = dtN.Copy(); cmbProtuAnTip.DisplayMember = "OPIS";
                cmbProtuAnTip.ValueMember = "TIP";
            }
        }

        /// <summary>
        /// Returns true only when the account exists. An empty field clears the name and returns
        /// false, and an unknown account shows a marker and returns false. A found account may also
        /// preselect its default analytic type.
        /// </summary>
        private bool UcitajNazivKonta(bool otvoriLookup = false)
        {
            string k = txtKonto.Text.Trim();
            if (k.Length == 0) { lblKontoNaziv.Text = ""; return false; }
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT opis,TipAnalitike FROM dbo.Konta WHERE konto=@k", P("@k", k.PadRight(9)));
                if (dt.Rows.Count > 0)
                {
                    lblKontoNaziv.Text = dt.Rows[0]["opis"].ToString();
                    string tip = dt.Rows[0]["TipAnalitike"].ToString().Trim();
                    // An empty default type on the account leaves the current combo selection
                    // alone.
                    if (tip.Length > 0 && cmbAnTip != null)
                        foreach (DataRowView it in cmbAnTip.Items)
                            if (it.Row["TIP"].ToString().Trim() == tip) { cmbAnTip.SelectedItem = it; break; }
                    return true;
                }
                lblKontoNaziv.Text = "? konto nije pronađen";
                if (otvoriLookup) OtvoriLookupKonto();
            }
            catch { lblKontoNaziv.Text = ""; }
            return false;
        }

        /// <summary>
        /// Returns true when no type is chosen, because no partner is needed then. It returns false
        /// for an empty, non-numeric or unknown code. For example, code "12a" shows the search hint
        /// and returns false.
        /// </summary>
        private bool UcitajNazivAnalitike(bool otvoriLookup = false)
        {
            string tip = cmbAnTip?.SelectedValue?.ToString().Trim() ?? "";
            // Returning true here is what lets Enter move on from a line without analytics.
            if (tip.Length == 0) { lblAnNaziv.Text = ""; return true; }
            if (string.IsNullOrWhiteSpace(txtAnSifra.Text)) { lblAnNaziv.Text = ""; return false; }
            if (!int.TryParse(txtAnSifra.Text.Trim(), out int s)) { lblAnNaziv.Text = "? pritisni Enter za pretragu"; if (otvoriLookup) OtvoriLookupAnalitike(); return false; }
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS N " +
                    "FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", P("@t", tip), P("@s", s));
                if (dt.Rows.Count > 0)
                { lblAnNaziv.Text = dt.Rows[0]["N"].ToString(); return true; }
                lblAnNaziv.Text = "? komitent nije pronađen";
                if (otvoriLookup) OtvoriLookupAnalitike();
            }
            catch { lblAnNaziv.Text = ""; }
            return false;
        }

        /// <summary>
        /// Counter-account version of the account lookup, seeded with the typed text. On OK it
        /// fills the account, refreshes the name and opens the counter type list.
        /// </summary>
        private void OtvoriLookupProtuKonto()
        {
            var f = FrmLookup.ZaKonto(txtProtuKonto?.Text.Trim() ?? "");
            if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
            {
                txtProtuKonto.Text = f.OdabraniRed["Konto"].ToString().Trim();
                UcitajNazivProtuKonta();
                FokusCombo(cmbProtuAnTip);
            }
        }

        /// <summary>
        /// On OK it sets the counter type and code. Unlike the main version, it does not move focus
        /// afterwards.
        /// </summary>
        private void OtvoriLookupProtuAnalitike()
        {
            string tipKom = cmbProtuAnTip?.SelectedValue?.ToString().Trim() ?? "";
            var f = FrmLookup.ZaKomitenta(tipKom.Length > 0 ? tipKom : null, txtProtuAnSifra?.Text.Trim() ?? "");
            if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null)
            {
                string izabraniTip = f.OdabraniRed["TIP"].ToString().Trim();
                foreach (DataRowView it in cmbProtuAnTip.Items)
                    if (it.Row["TIP"].ToString().Trim() == izabraniTip) { cmbProtuAnTip.SelectedItem = it; break; }
                txtProtuAnSifra.Text = f.OdabraniRed["SIFRA"].ToString();
                UcitajNazivProtuAnalitike();
            }
        }

        /// <summary>
        /// Same rules as UcitajNazivKonta, applied to the counter-account field and its type combo.
        /// </summary>
        private bool UcitajNazivProtuKonta(bool otvoriLookup = false)
        {
            if (txtProtuKonto == null) return false;
            string k = txtProtuKonto.Text.Trim();
            if (k.Length == 0) { if (lblProtuKontoNaziv != null) lblProtuKontoNaziv.Text = ""; return false; }
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT opis,TipAnalitike FROM dbo.Konta WHERE konto=@k", P("@k", k.PadRight(9)));
                if (dt.Rows.Count > 0)
                {
                    lblProtuKontoNaziv.Text = dt.Rows[0]["opis"].ToString();
                    string tip = dt.Rows[0]["TipAnalitike"].ToString().Trim();
                    if (tip.Length > 0 && cmbProtuAnTip != null)
                        foreach (DataRowView it in cmbProtuAnTip.Items)
                            if (it.Row["TIP"].ToString().Trim() == tip) { cmbProtuAnTip.SelectedItem = it; break; }
                    return true;
                }
                lblProtuKontoNaziv.Text = "? konto nije pronađen";
                if (otvoriLookup) OtvoriLookupProtuKonto();
            }
            catch { if (lblProtuKontoNaziv != null) lblProtuKontoNaziv.Text = ""; }
            return false;
        }

        /// <summary>
        /// Same rules as UcitajNazivAnalitike: with no type the result is true, and an empty, bad
        /// or unknown code gives false.
        /// </summary>
        private bool UcitajNazivProtuAnalitike(bool otvoriLookup = false)
        {
            string tip = cmbProtuAnTip?.SelectedValue?.ToString().Trim() ?? "";
            if (tip.Length == 0) { if (lblProtuAnNaziv != null) lblProtuAnNaziv.Text = ""; return true; }
            if (string.IsNullOrWhiteSpace(txtProtuAnSifra?.Text)) { if (lblProtuAnNaziv != null) lblProtuAnNaziv.Text = ""; return false; }
            if (!int.TryParse(txtProtuAnSifra.Text.Trim(), out int s)) { lblProtuAnNaziv.Text = "? Enter za pretragu"; if (otvoriLookup) OtvoriLookupProtuAnalitike(); return false; }
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS N " +
                    "FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", P("@t", tip), P("@s", s));
                if (dt.Rows.Count > 0)
                { lblProtuAnNaziv.Text = dt.Rows[0]["N"].ToString(); return true; }
                lblProtuAnNaziv.Text = "? nije pronađen";
                if (otvoriLookup) OtvoriLookupProtuAnalitike();
            }
            catch { if (lblProtuAnNaziv != null) lblProtuAnNaziv.Text = ""; }
            return false;
        }

        /// <summary>
        /// Resets the line form to a new, empty line: _aktRbr becomes -1, both the main and counter
        /// selections go back to the blank row, and amounts go back to 0.00.
        /// </summary>
        private void PocistiStavkuFormu()
        {
            _aktRbr = -1;
            txtKonto.Text = ""; lblKontoNaziv.Text = "";
            if (cmbAnTip?.Items.Count > 0) cmbAnTip.SelectedIndex = 0;
            txtAnSifra.Text = ""; lblAnNaziv.Text = "";
            txtDuguje.Text = "0.00"; txtPotrazuje.Text = "0.00";
            txtBrojDok.Text = ""; txtOpisStavke.Text = "";
            if (txtProtuKonto != null) txtProtuKonto.Text = "";
            if (lblProtuKontoNaziv != null) lblProtuKontoNaziv.Text = "";
            if (cmbProtuAnTip?.Items.Count > 0) cmbProtuAnTip.SelectedIndex = 0;
            if (txtProtuAnSifra != null) txtProtuAnSifra.Text = "";
            if (lblProtuAnNaziv != null) lblProtuAnNaziv.Text = "";
            // The due date goes back to the 30-day default.
            dtpValuta.Value = DateTime.Today.AddDays(30);
        }

        /// <summary>
        /// Strips spaces, turns commas into dots and parses with the invariant culture, returning 0
        /// on failure. "1 250,50" becomes 1250.50, while "1.250,50" becomes "1.250.50", which does
        /// not parse and gives 0. Null gives 0.
        /// </summary>
        private static decimal ParseDec(string s)
        {
            s = s?.Replace(" ", "").Replace(",", ".") ?? "0";
            return decimal.TryParse(s,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : 0;
        }

        // ==========================================================
        // GRADITELJI KONTROLA
        // ==========================================================
        private DataGridView Grid(int rh) => new DataGridView
        {
            Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false,
            AllowUserToDeleteRows=false, AllowUserToResizeRows=false,
            MultiSelect=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible=false, BorderStyle=BorderStyle.None,
            BackgroundColor=Color.White, GridColor=Color.FromArgb(230,234,240),
            ColumnHeadersHeight=24,
            CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,
            RowTemplate={ Height=rh }, Font=new Font("Segoe UI",8.5f),
            EnableHeadersVisualStyles=false,
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle {
                BackColor=Color.FromArgb(24,95,165), ForeColor=Color.White,
                Font=new Font("Segoe UI",8.5f,FontStyle.Bold),
                SelectionBackColor=Color.FromArgb(24,95,165) },
            DefaultCellStyle=new DataGridViewCellStyle {
                BackColor=Color.White, ForeColor=Color.FromArgb(30,30,30),
                SelectionBackColor=Color.FromArgb(214,229,248),
                SelectionForeColor=Color.FromArgb(10,40,80),
                Padding=new Padding(4,0,4,0) },
            AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle {
                BackColor=Color.FromArgb(246,249,253),
                SelectionBackColor=Color.FromArgb(214,229,248) },
        };

        /// <summary>
        /// Adds a text-only coloured button to the toolbar and returns it so the caller can wire
        /// its click.
        /// </summary>
        private ToolStripButton TsBtn(ToolStrip ts, string t, Color bg, Color fg)
        {
            var b = new ToolStripButton(t) { BackColor=bg, ForeColor=fg,
                Padding=new Padding(6,2,6,2), Margin=new Padding(2),
                DisplayStyle=ToolStripItemDisplayStyle.Text,
                Font=new Font("Segoe UI",8.5f) };
            ts.Items.Add(b); return b;
        }

        /// <summary>
        /// Creates a borderless flat button at a fixed position on the panel.
        /// </summary>
        private Button Btn(Panel p, string t, Color bg, Color fg, int x, int y, int w, int h)
        {
            var b = new Button { Text=t, Location=new Point(x,y), Width=w, Height=h,
                BackColor=bg, ForeColor=fg, FlatStyle=FlatStyle.Flat,
                Font=new Font("Segoe UI",8f) };
            b.FlatAppearance.BorderSize = 0; p.Controls.Add(b); return b;
        }

        /// <summary>
        /// Creates a small lookup button. Its "..." text and width are overwritten by the callers.
        /// </summary>
        private Button BtnL(Panel p, int x, int y)
        {
            var b = new Button { Text="...", Location=new Point(x,y), Width=24, Height=20,
                FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(230,238,250),
                Font=new Font("Segoe UI",7.5f) };
            b.FlatAppearance.BorderColor=Color.FromArgb(180,200,230);
            p.Controls.Add(b); return b;
        }

        /// <summary>
        /// Adds a grey field caption one pixel below the given row position so it lines up with the
        /// input.
        /// </summary>
        private void SFp(Panel p, string t, int x, int y) => p.Controls.Add(
            new Label { Text=t, Location=new Point(x,y+1), AutoSize=true,
                Font=new Font("Segoe UI",8f), ForeColor=Color.FromArgb(80,80,80) });

        private static Label FL(string t) => new Label { Text=t, AutoSize=true,
            TextAlign=ContentAlignment.MiddleLeft, Margin=new Padding(0,5,0,0) };
        /// <summary>
        /// A null value becomes DBNull.Value, so the database receives NULL. The parameter type is
        /// inferred from the value.
        /// </summary>
        private static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);
    }
}
