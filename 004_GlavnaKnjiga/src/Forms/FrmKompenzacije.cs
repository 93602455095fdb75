/*
 * Books two kinds of ledger documents against open items in dbo.GlavnaKnjiga: a compensation,
 * which offsets a customer's open receivables against a supplier's open payables, and a cession,
 * which moves a cedent's open receivables to a new partner. A partner is chosen by type and code,
 * either typed in or picked in a lookup dialog. That step writes the partner's name, code, type
 * and account into the form's private fields. The load buttons then fill read-only grids with open
 * items, and the selected rows (or all rows when none are selected) set the totals, the account
 * shown and the items later marked paid. Posting first checks that the grids still belong to the
 * chosen partners. It then runs in one SQL transaction: new order number, header in
 * dbo.OpisNaloga, two ledger lines, settling of the grid items, and closing of the new lines.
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
    /// Single form with two tabs; tab index 0 is compensation and any other index is cession, and
    /// Proknjizi and Export branch on that index.
    /// </summary>
    public class FrmKompenzacije : Form
    {
        private TabControl tabTip;

        // Kompenzacija kontrole
        private TextBox txtKompPotrSifra, txtKompObavSifra;
        private Label lblKompPotrNaziv, lblKompObavNaziv;
        private ComboBox cmbKompPotrTip, cmbKompObavTip;
        private DataGridView gridPotr, gridObav;
        private Label lblUkPotr, lblUkObav, lblRazlika;
        private TextBox txtIznosKomp, txtBrDokKomp, txtOpisKomp;
        private DateTimePicker dtpDatumKomp, dtpValutaKomp;
        /// <summary>
        /// Partner code 0 and type "-" mean no partner is chosen yet; UcitajStrane and the posting
        /// guards reject those values.
        /// </summary>
        private int _potrSifra = 0, _obavSifra = 0;
        private string _potrTip = "-", _obavTip = "-";
        /// <summary>
        /// Filled from the partner's TextBox.Tag by the selection callbacks; AzurirajKontoInfo
        /// prefers it over the grid's Konto column, while posting uses it only as the fallback
        /// default.
        /// </summary>
        private string _potrKonto = "", _obavKonto = "";

        // Cesija kontrole
        private TextBox txtCedentSifra, txtCesionarSifra;
        private Label lblCedentNaziv, lblCesionarNaziv;
        private ComboBox cmbCedentTip, cmbCesionarTip;
        private DataGridView gridCesPotr;
        private Label lblCesInfo;
        private TextBox txtIznosCes, txtBrDokCes, txtOpisCes;
        private DateTimePicker dtpDatumCes, dtpValutaCes;
        /// <summary>
        /// Cession partner state; the cesionar needs no account field because both posted lines use
        /// the cedent's account.
        /// </summary>
        private int _cedentSifra = 0, _cesionarSifra = 0;
        private string _cedentTip = "-", _cesionarTip = "-";
        private string _cedentKonto = "";

        private Label lblStatus, lblKontoInfo;

        public FrmKompenzacije()
        {
            Text = "Kompenzacije i cesije";
            Size = new Size(1200, 820);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(240, 243, 248);
            // A failure while setting the icon is swallowed so the form still opens.
            try { Helpers.AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
        }

        private void Izgradi()
        {
            // ── Toolbar ───────────────────────────────────────
            var toolbar = new ToolStrip
            {
                BackColor = Color.White,
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(5),
                RenderMode = ToolStripRenderMode.System
            };
            // Each button is a ToolStripButton coloured by TsBtn; the handlers below only dispatch
            // to the form's methods.
            var btnPregled = TsBtn(toolbar, "📋  Pregled/Štampa", Color.FromArgb(60, 100, 160));
            var btnKnjizi  = TsBtn(toolbar, "✔  Proknji dokument", Color.FromArgb(15, 109, 56));
            var btnExp     = TsBtn(toolbar, "📊  Export u Excel", Color.FromArgb(0, 128, 0));
            toolbar.Items.Add(new ToolStripSeparator());
            var btnZ = TsBtn(toolbar, "⊠  Zatvori", Color.FromArgb(60, 60, 60));
            btnPregled.Click += (s, e) => OtvoriPregled();
            btnKnjizi .Click += (s, e) => Proknjizi();
            btnExp    .Click += (s, e) => Export();
            btnZ      .Click += (s, e) => Close();

            // ── Status bar ────────────────────────────────────
            var pnlS = new Panel { Dock = DockStyle.Bottom, Height = 24, BackColor = Color.FromArgb(24,95,165), Padding = new Padding(8,3,8,0) };
            lblStatus = new Label { Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f), TextAlign = ContentAlignment.MiddleLeft,
                Text = "  Odaberite komitente i učitajte otvorene stavke" };
            pnlS.Controls.Add(lblStatus);

            // ── Tab control ───────────────────────────────────
            tabTip = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Padding = new Point(14, 5)
            };
            // Tab order matters: the compensation page must be added first, because several
            // methods treat SelectedIndex 0 as compensation.
            var tabKomp = new TabPage("🔄  Kompenzacija");
            var tabCes  = new TabPage("📋  Cesija");
            IzgradiKompenzaciju(tabKomp);
            IzgradiCesiju(tabCes);
            tabTip.TabPages.AddRange(new[] { tabKomp, tabCes });

            // Ažuriraj status bar pri promjeni taba
            tabTip.SelectedIndexChanged += (s, e) =>
                lblStatus.Text = tabTip.SelectedIndex == 0
                    ? "  Kompenzacija: 1. odaberi obje strane  2. učitaj otvorene stavke  3. izračunaj  4. pregledaj  5. proknjiži"
                    : "  Cesija: 1. odaberi cedenta i cesionara  2. učitaj potraživanja  3. odaberi iznos  4. pregledaj  5. proknjiži";

            // ── Indicator bar — dobra vizualna navigacija ─────
            var lblVrsta = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = Color.FromArgb(240, 245, 253),
                ForeColor = Color.FromArgb(35, 60, 95),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Text = "1. Vrsta dokumenta   ›   2. Partneri i otvorene stavke   ›   3. Iznos   ›   4. Pregled/štampa   ›   5. Knjiženje"
            };

            // Docked controls are laid out from the last added to the first, so the toolbar takes
            // the top edge, the status panel the bottom, the step label sits under the toolbar and
            // the tab control fills what remains.
            Controls.Add(tabTip);
            Controls.Add(lblVrsta);
            Controls.Add(pnlS);
            Controls.Add(toolbar);
        }

        // ── TAB: KOMPENZACIJA ─────────────────────────────────

        private void IzgradiKompenzaciju(TabPage tab)
        {
            // Gornji panel — unos
            var pnlGlava = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Color.White, Padding = new Padding(10,8,10,6) };
            // Donji separator na headeru
            pnlGlava.Paint += (s, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)), 0, pnlGlava.Height-1, pnlGlava.Width, pnlGlava.Height-1);

            // Header rows are placed at fixed pixel offsets: y = 6, 34, 62 and 92.
            int y = 6;
            // Red 1: Datum + Br.dok + Iznos
            L(pnlGlava,"Datum:",8,y);  dtpDatumKomp  = DTP(pnlGlava, 66,y, DateTime.Today);
            L(pnlGlava,"Valuta:",178,y); dtpValutaKomp= DTP(pnlGlava,236,y, DateTime.Today.AddDays(15));
            // Default document number is "KOMP-" followed by today's date as eight digits (year,
            // month, day).
            L(pnlGlava,"Br.dok.:",348,y);txtBrDokKomp= TB(pnlGlava,408,y,140,"KOMP-"+DateTime.Today.ToString("yyyyMMdd"));
            // Starts at "0,00" and is overwritten by IzracunajKompenzaciju on every grid selection
            // change or Izračunaj click, so a hand-typed amount lasts only until the next
            // selection.
            L(pnlGlava,"Iznos:",560,y);  txtIznosKomp= TBD(pnlGlava,606,y,120);
            var btnIzr = Btn(pnlGlava,"⟳ Izračunaj",Color.FromArgb(24,95,165),738,y,100,22);
            btnIzr.Click += (s,e)=>IzracunajKompenzaciju();

            // Red 2: Opis
            y=34;
            L(pnlGlava,"Opis:",8,y); txtOpisKomp= TB(pnlGlava,66,y,500,"Kompenzacija međusobnih potraživanja i obaveza");

            // Red 3: Kupac
            y=62;
            L(pnlGlava,"Kupac (potr.):",8,y);
            cmbKompPotrTip = Cmb(pnlGlava,102,y,130);
            // Changing the customer type clears code, account and name, so a code read under the
            // old type can't be posted with the new one.
            cmbKompPotrTip.SelectedIndexChanged+=(s,e)=>{_potrTip=cmbKompPotrTip.SelectedValue?.ToString().Trim()??"-";_potrSifra=0;_potrKonto="";txtKompPotrSifra.Text="";lblKompPotrNaziv.Text="";};
            L(pnlGlava,"Šifra:",242,y); txtKompPotrSifra=TB(pnlGlava,283,y,60,""); txtKompPotrSifra.Font=new Font("Consolas",9f);
            // Leaving the code box loads the partner; the callback copies the account that
            // UcitajKomitenta put in Tag into _potrKonto before refreshing the account line.
            txtKompPotrSifra.Leave+=(s,e)=>UcitajKomitenta(txtKompPotrSifra,lblKompPotrNaziv,cmbKompPotrTip,(sif,t)=>{_potrSifra=sif;_potrTip=t;_potrKonto=txtKompPotrSifra.Tag?.ToString()??"";AzurirajKontoInfo();});
            // Return or Tab also triggers loading; only Return has its key press suppressed, so
            // Tab keeps its normal behaviour.
            txtKompPotrSifra.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Tab){e.SuppressKeyPress=e.KeyCode==Keys.Return;UcitajKomitenta(txtKompPotrSifra,lblKompPotrNaziv,cmbKompPotrTip,(sif,t)=>{_potrSifra=sif;_potrTip=t;_potrKonto=txtKompPotrSifra.Tag?.ToString()??"";AzurirajKontoInfo();});}};
            // The "..." button opens the lookup dialog; the same callback as above stores code,
            // type and the Tag account.
            var btnPotrDot=BtnDot(pnlGlava,348,y); btnPotrDot.Click+=(s,e)=>LookupKomitenta(cmbKompPotrTip,txtKompPotrSifra,lblKompPotrNaziv,(sif,t)=>{_potrSifra=sif;_potrTip=t;_potrKonto=txtKompPotrSifra.Tag?.ToString()??"";AzurirajKontoInfo();});
            lblKompPotrNaziv=Lbl2(pnlGlava,378,y,240,Color.FromArgb(24,95,165));
            var btnUcPotr=Btn(pnlGlava,"⟳ Učitaj potr.",Color.FromArgb(24,95,165),630,y,118,22);
            // Loads the customer's open items into gridPotr for the current _potrTip/_potrSifra;
            // the guard inside UcitajStrane rejects an unchosen partner.
            btnUcPotr.Click+=(s,e)=>{UcitajStrane(gridPotr,lblUkPotr,_potrTip,_potrSifra);AzurirajKontoInfo();};

            // Red 4: Dobavljač
            y=92;
            L(pnlGlava,"Dobavljač (obav.):",8,y);
            cmbKompObavTip = Cmb(pnlGlava,118,y,114);
            // Same reset rule as for the customer, applied to the supplier fields.
            cmbKompObavTip.SelectedIndexChanged+=(s,e)=>{_obavTip=cmbKompObavTip.SelectedValue?.ToString().Trim()??"-";_obavSifra=0;_obavKonto="";txtKompObavSifra.Text="";lblKompObavNaziv.Text="";};
            L(pnlGlava,"Šifra:",242,y); txtKompObavSifra=TB(pnlGlava,283,y,60,""); txtKompObavSifra.Font=new Font("Consolas",9f);
            // Supplier side: the text box is txtKompObavSifra, which makes the account rule in
            // UcitajKomitenta prefer PROTUKONTO even for type K.
            txtKompObavSifra.Leave+=(s,e)=>UcitajKomitenta(txtKompObavSifra,lblKompObavNaziv,cmbKompObavTip,(sif,t)=>{_obavSifra=sif;_obavTip=t;_obavKonto=txtKompObavSifra.Tag?.ToString()??"";AzurirajKontoInfo();});
            txtKompObavSifra.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Tab){e.SuppressKeyPress=e.KeyCode==Keys.Return;UcitajKomitenta(txtKompObavSifra,lblKompObavNaziv,cmbKompObavTip,(sif,t)=>{_obavSifra=sif;_obavTip=t;_obavKonto=txtKompObavSifra.Tag?.ToString()??"";AzurirajKontoInfo();});}};
            var btnObavDot=BtnDot(pnlGlava,348,y); btnObavDot.Click+=(s,e)=>LookupKomitenta(cmbKompObavTip,txtKompObavSifra,lblKompObavNaziv,(sif,t)=>{_obavSifra=sif;_obavTip=t;_obavKonto=txtKompObavSifra.Tag?.ToString()??"";AzurirajKontoInfo();});
            lblKompObavNaziv=Lbl2(pnlGlava,378,y,240,Color.FromArgb(163,45,45));
            var btnUcObav=Btn(pnlGlava,"⟳ Učitaj obav.",Color.FromArgb(163,45,45),630,y,118,22);
            // Loads the supplier's open items; UcitajStrane recognises gridObav and flips the sign
            // filter to credit-side remainders.
            btnUcObav.Click+=(s,e)=>{UcitajStrane(gridObav,lblUkObav,_obavTip,_obavSifra);AzurirajKontoInfo();};

            // SplitContainer za stavke
            var split = new SplitContainer
            {
                Dock=DockStyle.Fill, Orientation=Orientation.Vertical,
                SplitterWidth=6, BackColor=Color.FromArgb(200,210,225)
            };
            // Any selection change recomputes the offset amount and the account line, so the
            // amount always follows the current selection.
            gridPotr = Grid(); gridPotr.SelectionChanged+=(s,e)=>{IzracunajKompenzaciju();AzurirajKontoInfo();};
            // GridPanel hands back the total label through its out parameter, which is how
            // lblUkPotr gets assigned.
            split.Panel1.Controls.Add(GridPanel(gridPotr,"Potraživanja od kupca",out lblUkPotr));

            // Supplier grid shares the same handlers, since the offset amount depends on both
            // selections.
            gridObav = Grid(); gridObav.SelectionChanged+=(s,e)=>{IzracunajKompenzaciju();AzurirajKontoInfo();};
            split.Panel2.Controls.Add(GridPanel(gridObav,"Obaveze prema dobavljaču",out lblUkObav));

            // Razlika — dva reda: konto info i razlika
            var pnlRaz = new Panel { Dock=DockStyle.Bottom, Height=52, BackColor=Color.White };
            // Draws a one-pixel top border.
            pnlRaz.Paint+=(s,e)=>e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)),0,0,pnlRaz.Width,0);

            // Red 1: Konta potraživanja i obaveze
            lblKontoInfo = new Label
            {
                Dock=DockStyle.Top, Height=24,
                BackColor=Color.FromArgb(255,248,225),
                Font=new Font("Segoe UI",8.5f,FontStyle.Bold),
                ForeColor=Color.FromArgb(120,70,0),
                TextAlign=ContentAlignment.MiddleLeft,
                Text="  Učitajte otvorene stavke da vidite koji konto će biti proknjižen"
            };

            // Red 2: Razlika
            lblRazlika = new Label
            {
                Dock=DockStyle.Fill,
                TextAlign=ContentAlignment.MiddleLeft,
                Font=new Font("Segoe UI",8.5f,FontStyle.Bold),
                ForeColor=Color.FromArgb(40,55,80),
                Padding=new Padding(8,0,0,0),
                BackColor=Color.FromArgb(235,241,252),
                Text="  Odaberite stavke i kliknite Izračunaj"
            };
            // Fill label added before the Top label so the account line docks first and the
            // difference line takes the rest of the panel.
            pnlRaz.Controls.Add(lblRazlika);
            pnlRaz.Controls.Add(lblKontoInfo);

            // Added fill-first so the header docks on top, the summary panel at the bottom and the
            // split container fills the middle.
            tab.Controls.Add(split);
            tab.Controls.Add(pnlRaz);
            tab.Controls.Add(pnlGlava);
        }

        // ── TAB: CESIJA ───────────────────────────────────────

        private void IzgradiCesiju(TabPage tab)
        {
            // Cession header is six pixels taller than the compensation one and keeps its second
            // partner row at y = 98.
            var pnlGlava = new Panel { Dock=DockStyle.Top, Height=130, BackColor=Color.White, Padding=new Padding(10,8,10,6) };
            pnlGlava.Paint+=(s,e)=>e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)),0,pnlGlava.Height-1,pnlGlava.Width,pnlGlava.Height-1);

            int y=6;
            L(pnlGlava,"Datum:",8,y);  dtpDatumCes =DTP(pnlGlava, 66,y,DateTime.Today);
            L(pnlGlava,"Valuta:",178,y); dtpValutaCes=DTP(pnlGlava,236,y,DateTime.Today.AddDays(15));
            // Default document number is "CES-" followed by today's date as eight digits.
            L(pnlGlava,"Br.dok.:",348,y);txtBrDokCes =TB(pnlGlava,408,y,140,"CES-"+DateTime.Today.ToString("yyyyMMdd"));
            // The cession amount is entered by hand; no calculation fills it, and ProknjiziCesiju
            // rejects zero or text that won't parse.
            L(pnlGlava,"Iznos:",560,y);  txtIznosCes =TBD(pnlGlava,606,y,120);

            y=34;
            L(pnlGlava,"Opis:",8,y); txtOpisCes=TB(pnlGlava,66,y,500,"Ugovor o cesiji potraživanja");

            y=62;
            L(pnlGlava,"Cedent (stari):",8,y);
            cmbCedentTip=Cmb(pnlGlava,112,y,128);
            // Only the type field follows the combo here; code, name and account keep their
            // current values.
            cmbCedentTip.SelectedIndexChanged+=(s,e)=>_cedentTip=cmbCedentTip.SelectedValue?.ToString().Trim()??"-";
            L(pnlGlava,"Šifra:",250,y);txtCedentSifra=TB(pnlGlava,290,y,60,""); txtCedentSifra.Font=new Font("Consolas",9f);
            // Stores code, type and the account from Tag in _cedentKonto, which ProknjiziCesiju
            // uses as its default account.
            txtCedentSifra.Leave+=(s,e)=>UcitajKomitenta(txtCedentSifra,lblCedentNaziv,cmbCedentTip,(sif,t)=>{_cedentSifra=sif;_cedentTip=t;_cedentKonto=txtCedentSifra.Tag?.ToString()??"";
});
            // The lookup callback stores only code and type; the account chosen by LookupKomitenta
            // stays in the text box's Tag.
            var btnCedDot=BtnDot(pnlGlava,355,y);btnCedDot.Click+=(s,e)=>LookupKomitenta(cmbCedentTip,txtCedentSifra,lblCedentNaziv,(sif,t)=>{_cedentSifra=sif;_cedentTip=t;});
            lblCedentNaziv=Lbl2(pnlGlava,384,y,240,Color.FromArgb(24,95,165));
            var btnUcCed=Btn(pnlGlava,"⟳ Učitaj potr.",Color.FromArgb(24,95,165),634,y,118,22);
            // Loads the cedent's open receivables into gridCesPotr.
            btnUcCed.Click+=(s,e)=>UcitajPotrCedenta();

            y=98;
            L(pnlGlava,"Cesionar (novi):",8,y);
            cmbCesionarTip=Cmb(pnlGlava,118,y,122);
            cmbCesionarTip.SelectedIndexChanged+=(s,e)=>_cesionarTip=cmbCesionarTip.SelectedValue?.ToString().Trim()??"-";
            L(pnlGlava,"Šifra:",250,y);txtCesionarSifra=TB(pnlGlava,290,y,60,""); txtCesionarSifra.Font=new Font("Consolas",9f);
            // Cesionar keeps only code and type; it is posted on the cedent's account.
            txtCesionarSifra.Leave+=(s,e)=>UcitajKomitenta(txtCesionarSifra,lblCesionarNaziv,cmbCesionarTip,(sif,t)=>{_cesionarSifra=sif;_cesionarTip=t;});
            var btnCesioDot=BtnDot(pnlGlava,355,y);btnCesioDot.Click+=(s,e)=>LookupKomitenta(cmbCesionarTip,txtCesionarSifra,lblCesionarNaziv,(sif,t)=>{_cesionarSifra=sif;_cesionarTip=t;});
            lblCesionarNaziv=Lbl2(pnlGlava,384,y,240,Color.FromArgb(15,109,56));

            // Grid potraživanja cedenta
            var pnlGrid=new Panel{Dock=DockStyle.Top,Height=24,BackColor=Color.FromArgb(50,65,90)};
            // Multi-select hint; Placeno settles only the selected rows when any are selected.
            pnlGrid.Controls.Add(new Label{Text="  Potraživanja cedenta — Ctrl+klik za višestruki odabir",Dock=DockStyle.Left,ForeColor=Color.White,AutoSize=true,Font=new Font("Segoe UI",8.5f,FontStyle.Bold)});
            gridCesPotr=Grid();
            // Shows the total of all loaded cedent items, not of the selection.
            lblCesInfo=new Label{Dock=DockStyle.Bottom,Height=24,BackColor=Color.FromArgb(240,244,255),Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=Color.FromArgb(24,95,165),TextAlign=ContentAlignment.MiddleRight,Padding=new Padding(0,0,8,0),Text="Odaberite cedenta i učitajte potraživanja"};

            // Added fill-first: pnlGlava docks at the very top, pnlGrid below it, lblCesInfo at
            // the bottom, and the grid fills the remainder.
            tab.Controls.Add(gridCesPotr);tab.Controls.Add(lblCesInfo);tab.Controls.Add(pnlGrid);tab.Controls.Add(pnlGlava);
        }

        // ── SERVIS: KOMITENT ──────────────────────────────────

        private void LookupKomitenta(System.Windows.Forms.ComboBox cmbTip, TextBox txtSifra, System.Windows.Forms.Label lblNaziv, Action<int,string> onOdabrano)
        {
            // Any failure in the dialog or row access is shown as a "Greška lookup" message;
            // failures of the name query alone are swallowed below.
            try
            {
                // A single-character type restricts the dialog to that partner type; an empty or
                // longer value opens it unfiltered.
                string tip = cmbTip.SelectedValue?.ToString().Trim() ?? "";
                var frm = tip.Length == 1
                    ? Forms.FrmLookup.ZaKomitenta(tip, "")
                    : Forms.FrmLookup.ZaKomitenta(null, "");
                // Cancel or no selected row leaves all fields and controls unchanged.
                if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK || frm.OdabraniRed == null) return;
                // The combo is synced to the chosen row's type before the code is written. For
                // compensation combos this raises their reset handler, which clears code and name;
                // setting the text afterwards is what keeps the picked code.
                string oTip = frm.OdabraniRed["TIP"].ToString().Trim();
                // Postaviti combo na odabrani tip
                foreach (System.Data.DataRowView item in cmbTip.Items)
                    if (item.Row["TIP"].ToString().Trim() == oTip)
                    { cmbTip.SelectedItem = item; break; }
                txtSifra.Text = frm.OdabraniRed["SIFRA"].ToString();
                // A non-numeric code stops here, so the callback never runs and the form fields
                // keep their previous partner.
                if (!int.TryParse(txtSifra.Text.Trim(), out int s)) return;
                try
                {
                    // Reads name, konto and PROTUKONTO for the chosen type and code, with the same
                    // account rule as UcitajKomitenta.
                    var dt2 = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS N," +
                        " ISNULL(RTRIM(konto),'') AS KontoKup," +
                        " ISNULL(RTRIM(PROTUKONTO),'') AS KontoDob" +
                        " FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                        P("@t",oTip), P("@s",s));
                    if (dt2.Rows.Count>0)
                    {
                        lblNaziv.Text=dt2.Rows[0]["N"].ToString();
                        string kK=dt2.Rows[0]["KontoKup"].ToString().Trim();
                        string kD=dt2.Rows[0]["KontoDob"].ToString().Trim();
                        // Type K outside the supplier box takes konto. Every other case takes
                        // PROTUKONTO, or konto when PROTUKONTO is blank. Example: a type K partner
                        // picked in the customer box gets its konto, but the same partner in the
                        // supplier box gets its PROTUKONTO.
                        string key=oTip.ToUpper()=="K"&&txtSifra!=txtKompObavSifra?kK:(kD.Length>0?kD:kK);
                        txtSifra.Tag=key;
                    }
                } catch {}
                onOdabrano(s, oTip);
            }
            catch (Exception ex) { MessageBox.Show("Greška lookup: "+ex.Message); }
        }

        /// <summary>
        /// Resolves a typed code to a partner of the combo's current type. It fills the name label
        /// and Tag, and calls onOdabrano only when a row is found.
        /// </summary>
        private void UcitajKomitenta(TextBox txtSifra, Label lblNaziv,
            System.Windows.Forms.ComboBox cmbTip, Action<int,string> onOdabrano)
        {
            // Cleared first so a stale name never stays beside an invalid or unknown code.
            lblNaziv.Text="";
            // Empty, non-numeric, zero or negative codes return here without the callback, leaving
            // the previous partner in the form fields.
            if (!int.TryParse(txtSifra.Text.Trim(), out int s) || s<=0) return;
            string tip = cmbTip.SelectedValue?.ToString().Trim() ?? "-";
            // No selected type is queried as "-".
            if (tip.Length == 0) tip = "-";
            try
            {
                // Učitaj naziv + sva moguća konta komitenta
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS N," +
                    " ISNULL(RTRIM(konto),'') AS KontoKup," +
                    " ISNULL(RTRIM(PROTUKONTO),'') AS KontoDob" +
                    " FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                    P("@t",tip), P("@s",s));
                if (dt.Rows.Count>0)
                {
                    lblNaziv.Text = dt.Rows[0]["N"].ToString();
                    string kK = dt.Rows[0]["KontoKup"].ToString().Trim();
                    string kD = dt.Rows[0]["KontoDob"].ToString().Trim();
                    // Za iskanje potr/obav: prioritet KontoKup za K, KontoDob za ostale
                    string key = tip.ToUpper()=="K" && txtSifra!=txtKompObavSifra ? kK : (kD.Length>0 ? kD : kK);
                    txtSifra.Tag = key; // sakupi konto za prikaz
                    // Only a found row reaches the callback; an unknown code shows "? nije
                    // pronađen" and leaves the fields unchanged.
                    onOdabrano(s, tip);
                }
                else lblNaziv.Text="? nije pronađen";
            }
            catch {}
        }

        // ── UČITAJ OTVORENE STAVKE ────────────────────────────

        private void UcitajStrane(DataGridView grid, Label lblUk, string tip, int sifra)
        {
            // Refuses to query without a partner; "-" and 0 are the unset values.
            if (tip=="-"||sifra<=0) { MessageBox.Show("Odaberite komitenta.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return; }
            try
            {
                // Remainder = duguje − potrazuje − Uplaceno. It is multiplied by @s: +1 keeps
                // debit-side remainders for the customer grid, −1 keeps credit-side ones for
                // gridObav. Example: duguje 100, potrazuje 0, Uplaceno 40 gives 60, shown as
                // Ostatak 60 for a customer but excluded for a supplier. The 0.005 threshold drops
                // rounding leftovers, and order 0 is skipped. Rows come by due date, then date,
                // which is the order Placeno settles them when nothing is selected.
                var dt=DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.brnal AS [ID_GK], gk.rbr AS [Rbr],
    gk.konto AS [Konto], gk.TipAnalitike AS [Tip], gk.analitika AS [Analitika],
    gk.datnal AS [Datum], gk.brojdok AS [Br.dok.], gk.opis AS [Opis],
    ABS(gk.duguje-gk.potrazuje-ISNULL(gk.Uplaceno,0)) AS [Ostatak],
    gk.valuta AS [Rok]
FROM dbo.GlavnaKnjiga gk
WHERE gk.TipAnalitike=@tip AND gk.analitika=@sifra AND gk.brnal<>0
  AND (gk.duguje-gk.potrazuje-ISNULL(gk.Uplaceno,0))*@s>0.005
ORDER BY gk.valuta, gk.datnal", P("@tip",tip), P("@sifra",sifra), P("@s",grid==gridObav?-1:1));
                grid.DataSource=dt;
                // The hidden columns stay in the grid; Placeno reads ID_GK and Rbr, and GridZa
                // reads Tip and Analitika.
                HideColumns(grid,"ID_GK","Rbr","Tip","Analitika");
                FmtDec(grid,"Ostatak");FmtDate(grid,"Datum","Rok");
                // Total over all loaded rows, independent of the selection.
                decimal uk=0; foreach(DataRow r in dt.Rows) uk+=ToD(r["Ostatak"]);
                lblUk.Text=string.Format("Ukupno: {0:#,##0.00} KM  ({1} stavki)",uk,dt.Rows.Count);
                lblStatus.Text=string.Format("Učitano {0} stavki.",dt.Rows.Count);
            }
            catch (Exception ex){MessageBox.Show("Greška: "+ex.Message);}
        }

        /// <summary>
        /// Loads the cedent's debit-side open items; the amount column is named Iznos, and Placeno
        /// looks for that name when there is no Ostatak column.
        /// </summary>
        private void UcitajPotrCedenta()
        {
            // Only the code is checked; _cedentTip may still be "-".
            if (_cedentSifra<=0){MessageBox.Show("Odaberite cedenta.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            try
            {
                // Same remainder formula as UcitajStrane but always debit-side, with no sign
                // parameter, ordered by due date only.
                var dt=DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.brnal AS [ID_GK], gk.rbr AS [Rbr],
    gk.konto AS [Konto], gk.TipAnalitike AS [Tip], gk.analitika AS [Analitika],
    gk.datnal AS [Datum], gk.brojdok AS [Br.dok.], gk.opis AS [Opis],
    ABS(gk.duguje-gk.potrazuje-ISNULL(gk.Uplaceno,0)) AS [Iznos],
    gk.valuta AS [Rok]
FROM dbo.GlavnaKnjiga gk
WHERE gk.TipAnalitike=@tip AND gk.analitika=@sifra AND gk.brnal<>0
  AND gk.duguje-gk.potrazuje-ISNULL(gk.Uplaceno,0)>0.005
ORDER BY gk.valuta", P("@tip",_cedentTip), P("@sifra",_cedentSifra));
                gridCesPotr.DataSource=dt;
                HideColumns(gridCesPotr,"ID_GK","Rbr","Tip","Analitika");
                FmtDec(gridCesPotr,"Iznos");FmtDate(gridCesPotr,"Datum","Rok");
                // Total over all rows, shown with the row count.
                decimal uk=0; foreach(DataRow r in dt.Rows) uk+=ToD(r["Iznos"]);
                lblCesInfo.Text=string.Format("Ukupno: {0:#,##0.00} KM  ({1} stavki)",uk,dt.Rows.Count);
            }
            catch (Exception ex){MessageBox.Show("Greška: "+ex.Message);}
        }

        // ── IZRAČUNAJ KOMPENZACIJU ────────────────────────────

        private void IzracunajKompenzaciju()
        {
            // Both sums use the selected rows, or all rows when none are selected. The offset is
            // the smaller side. Example: 1.500,00 of receivables and 900,00 of payables give
            // 900,00 offset and 600,00 receivable left.
            decimal uPotr=Suma(gridPotr,"Ostatak"), uObav=Suma(gridObav,"Ostatak");
            decimal komp=Math.Min(uPotr,uObav);
            // Written in Bosnian number format, e.g. 1234.5 becomes "1.234,50"; Dec converts that
            // text back when posting.
            txtIznosKomp.Text=komp.ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA"));
            lblRazlika.Text=string.Format("Potraž.: {0:#,##0.00} KM  |  Obav.: {1:#,##0.00} KM  |  Komp.: {2:#,##0.00} KM",uPotr,uObav,komp)
                +(uPotr>uObav?string.Format("  |  Ostatak potr.: {0:#,##0.00} KM",uPotr-uObav)
                  :uObav>uPotr?string.Format("  |  Ostatak obav.: {0:#,##0.00} KM",uObav-uPotr)
                  :"  ✔ Potpuno prebijanje");
        }

        /// <summary>
        /// Sums a column over the selected rows, or all rows when none are selected; a cell that
        /// fails conversion adds nothing.
        /// </summary>
        private decimal Suma(DataGridView grid,string col)
        {
            decimal s=0; var src=grid.SelectedRows.Count>0?(System.Collections.IEnumerable)grid.SelectedRows:grid.Rows;
            foreach(DataGridViewRow r in src) try{s+=Convert.ToDecimal(r.Cells[col].Value);}catch{}
            return s;
        }

        // ── AŽURIRAJ INFO O KONTOVIMA ─────────────────────────

        private void AzurirajKontoInfo()
        {
            // Returns while the label does not exist yet.
            if (lblKontoInfo == null) return;
            // The partner card's account wins here; only when it is empty is the Konto of the
            // first selected row (or first row) used.
            string kontoP = !string.IsNullOrEmpty(_potrKonto) ? _potrKonto : KontoDajGrid(gridPotr, "");
            string kontoO = !string.IsNullOrEmpty(_obavKonto) ? _obavKonto : KontoDajGrid(gridObav, "");
            // Neither side known yet, so the label asks for a partner code instead of showing
            // accounts.
            if (string.IsNullOrEmpty(kontoP) && string.IsNullOrEmpty(kontoO))
            {
                lblKontoInfo.Text = "  Unesite šifru komitenta — konto će biti učitan automatski iz kartice komitenta";
                return;
            }
            string sP = kontoP.Trim();
            string sO = kontoO.Trim();
            // After trimming, whitespace-only accounts count as missing. Otherwise the text shows
            // the posting that ProknjiziKompenzaciju makes: debit the supplier account, credit the
            // customer account.
            lblKontoInfo.Text = string.IsNullOrEmpty(sP) && string.IsNullOrEmpty(sO)
                ? "  ⚠ Komitent nema upisane konte — unesite ručno u Sifarnik komitenata"
                : "  ✔  Kupac → konto: " + sP + "   |   Dobavljač → konto: " + sO + "   |   Knjiženje: Dug " + sO + " / Pot " + sP;
        }

        // ── PROKNJIŽI ─────────────────────────────────────────

        private void Proknjizi()
        {
            // Index 0 is the compensation tab; every other index posts a cession.
            if (tabTip.SelectedIndex==0) ProknjiziKompenzaciju();
            else ProknjiziCesiju();
        }

        private void ProknjiziKompenzaciju()
        {
            // Both partners must be chosen before anything else is checked.
            if (_potrSifra<=0||_obavSifra<=0){MessageBox.Show("Odaberite kupca i dobavljača.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            // The amount is parsed from the text box, so it is the last computed value unless the
            // user edited it; zero or text that won't parse is rejected.
            if (!Dec(txtIznosKomp.Text,out decimal iznos)||iznos<=0m){MessageBox.Show("Iznos mora biti > 0. Kliknite Izračunaj.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            // Guards against grids still holding another partner's items after the partner was
            // changed without reloading.
            if (!GridZa(gridPotr,_potrTip,_potrSifra)||!GridZa(gridObav,_obavTip,_obavSifra)){MessageBox.Show("Otvorene stavke ne pripadaju odabranom komitentu. Ponovo učitajte stavke.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            if (MessageBox.Show("Proknjižiti kompenzaciju?\n\nKupac:      "+lblKompPotrNaziv.Text+"\nDobavljač:  "+lblKompObavNaziv.Text+"\n"+string.Format("Iznos:      {0:#,##0.00} KM\n",iznos)+string.Format("Datum:      {0:dd.MM.yyyy}",dtpDatumKomp.Value),"Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            // Koristi konto iz komitenta (učitano na loju sifre) ili fallback iz grid-a
            string kontoP = KontoDajGrid(gridPotr, !string.IsNullOrEmpty(_potrKonto) ? _potrKonto : "2000");
            string kontoO = KontoDajGrid(gridObav, !string.IsNullOrEmpty(_obavKonto) ? _obavKonto : "4800");
            // Ako je konto prazan string (nije pronadjen u bazi komitenta), prekini
            if (string.IsNullOrEmpty(kontoP) || string.IsNullOrEmpty(kontoO))
            {
                MessageBox.Show("Konto kupca ili dobavljača nije pronađen.\nProverite da li su konta upisana u Sifarnik komitenata.",
                    "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only the date parts are posted.
            var dat=dtpDatumKomp.Value.Date; var val=dtpValutaKomp.Value.Date;
            try
            {
                using var conn=DatabaseManager.Instance.GetConnection();
                using var tx=conn.BeginTransaction();
                try
                {
                    // The number is taken inside the transaction, just before the header that
                    // claims it is inserted.
                    int brNal=SledeciBrNal(conn,tx);
                    InsertOpis(conn,tx,brNal,dat,"KOMP",txtOpisKomp.Text,txtBrDokKomp.Text);
                    InsertGK(conn,tx,brNal,1,dat,kontoO,_obavTip,_obavSifra,iznos,0m,txtBrDokKomp.Text,txtOpisKomp.Text,val); // D: obaveza
                    InsertGK(conn,tx,brNal,2,dat,kontoP,_potrTip,_potrSifra,0m,iznos,txtBrDokKomp.Text,txtOpisKomp.Text,val); // P: potraž.
                    Placeno(conn,tx,gridObav,iznos); Placeno(conn,tx,gridPotr,iznos); Zatvori(conn,tx,brNal,2);
                    // Commit comes before the reloads, so the grids are reread from the committed
                    // state and show only what is still open.
                    tx.Commit();
                    MessageBox.Show(string.Format("Kompenzacija proknjižena! Nalog br. {0}",brNal),"Uspjeh",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    lblStatus.Text=string.Format("Kompenzacija {0} proknjižena — nalog {1}.",txtBrDokKomp.Text,brNal);
                    UcitajStrane(gridPotr,lblUkPotr,_potrTip,_potrSifra);
                    UcitajStrane(gridObav,lblUkObav,_obavTip,_obavSifra);
                }
                catch { tx.Rollback(); throw; }
            }
            catch (Exception ex){MessageBox.Show("Greška:\n"+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        private void ProknjiziCesiju()
        {
            // Both cession partners must be chosen.
            if (_cedentSifra<=0||_cesionarSifra<=0){MessageBox.Show("Odaberite cedenta i cesionara.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            if (!Dec(txtIznosCes.Text,out decimal iznos)||iznos<=0m){MessageBox.Show("Unesite iznos cesije.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            // Only the cedent grid is checked; the cesionar has no grid.
            if (!GridZa(gridCesPotr,_cedentTip,_cedentSifra)){MessageBox.Show("Otvorene stavke ne pripadaju odabranom komitentu. Ponovo učitajte stavke.","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            if (MessageBox.Show(string.Format("Proknjižiti cesiju?\n\nCedent: {0}\nCesionar: {1}\nIznos: {2:#,##0.00} KM",lblCedentNaziv.Text,lblCesionarNaziv.Text,iznos),"Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            // One account is used for both lines; a grid row's Konto takes precedence over
            // _cedentKonto and the fixed 2000.
            string konto=KontoDajGrid(gridCesPotr, !string.IsNullOrEmpty(_cedentKonto) ? _cedentKonto : "2000");
            var dat=dtpDatumCes.Value.Date; var val=dtpValutaCes.Value.Date;
            try
            {
                using var conn=DatabaseManager.Instance.GetConnection();
                using var tx=conn.BeginTransaction();
                try
                {
                    int brNal=SledeciBrNal(conn,tx);
                    InsertOpis(conn,tx,brNal,dat,"CES",txtOpisCes.Text,txtBrDokCes.Text);
                    InsertGK(conn,tx,brNal,1,dat,konto,_cedentTip,_cedentSifra,0m,iznos,txtBrDokCes.Text,txtOpisCes.Text,val);
                    InsertGK(conn,tx,brNal,2,dat,konto,_cesionarTip,_cesionarSifra,iznos,0m,txtBrDokCes.Text,txtOpisCes.Text,val);
                    Placeno(conn,tx,gridCesPotr,iznos); Zatvori(conn,tx,brNal,1);
                    tx.Commit();
                    MessageBox.Show(string.Format("Cesija proknjižena! Nalog br. {0}",brNal),"Uspjeh",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    lblStatus.Text="Cesija "+txtBrDokCes.Text+" proknjižena.";
                    // Rereads the cedent's items after commit so settled ones disappear.
                    UcitajPotrCedenta();
                }
                catch { tx.Rollback(); throw; }
            }
            catch (Exception ex){MessageBox.Show("Greška:\n"+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        // ── SQL helperi ───────────────────────────────────────

        private static int SledeciBrNal(SqlConnection c,SqlTransaction t)
        {using var cmd=new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga",c,t);return Convert.ToInt32(cmd.ExecuteScalar());}

        // Stavke naloga koje prebijaju zatvorene stavke (rbr 1..doRbr) su i same zatvorene
        private static void Zatvori(SqlConnection c,SqlTransaction t,int brNal,int doRbr)
        {using var cmd=new SqlCommand("UPDATE dbo.GlavnaKnjiga SET Placeno=1,Placeno_Dio=0,Placeno_NE=0,Uplaceno=ISNULL(duguje,0)-ISNULL(potrazuje,0) WHERE brnal=@b AND rbr<=@r",c,t);cmd.Parameters.AddWithValue("@b",brNal);cmd.Parameters.AddWithValue("@r",doRbr);cmd.ExecuteNonQuery();}

        /// <summary>
        /// Writes the order header. If the insert with NAPOMENA fails for any reason, it retries
        /// without that column on the same transaction.
        /// </summary>
        private static void InsertOpis(SqlConnection c,SqlTransaction t,int brNal,DateTime dat,string tip,string opis,string napomena)
        {
            Services.UserAccess.Demand("Create");
            // Truncates the description to 80, the note to 50 and the type to 10 characters; a
            // null type becomes "KOMP".
            string opisT = (opis??"").Length>80?opis.Substring(0,80):(opis??"");
            string napT  = (napomena??"").Length>50?napomena.Substring(0,50):(napomena??"");
            string tipT  = (tip??"").Length>10?tip.Substring(0,10):(tip??"KOMP");
            try
            {
                using var cmd=new SqlCommand("INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA,SYNC)VALUES(@b,@d,@o,@t,@n,0)",c,t);
                cmd.Parameters.AddWithValue("@b",brNal);cmd.Parameters.AddWithValue("@d",dat);
                cmd.Parameters.AddWithValue("@o",opisT);cmd.Parameters.AddWithValue("@t",tipT);
                // An empty note is stored as DBNull.
                cmd.Parameters.AddWithValue("@n",(object)(!string.IsNullOrEmpty(napT)?napT:null)??DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch {
                using var cmd2=new SqlCommand("INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC)VALUES(@b,@d,@o,@t,0)",c,t);
                cmd2.Parameters.AddWithValue("@b",brNal);cmd2.Parameters.AddWithValue("@d",dat);
                cmd2.Parameters.AddWithValue("@o",opisT);cmd2.Parameters.AddWithValue("@t",tipT);
                cmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one ledger line as a new open item (Placeno_NE 1, Uplaceno 0). If that insert
        /// fails, it retries with only the core columns.
        /// </summary>
        private static void InsertGK(SqlConnection c,SqlTransaction t,int brNal,int rbr,
            DateTime dat,string konto,string ta,int an,decimal dug,decimal pot,
            string brDok,string opis,DateTime val)
        {
            Services.UserAccess.Demand("Create");
            // The account is trimmed and right-padded to nine characters, e.g. "2000" becomes
            // "2000" plus five spaces.
            string km=(konto??"").Trim().PadRight(9);
            // A blank analytic type is stored as "-", matching the form's unset value.
            if ((ta??"").Trim().Length==0) ta="-";
            // Description is cut to 40 characters and document number to 30.
            string opisT=(opis??"").Length>40?opis.Substring(0,40):(opis??"");
            string dokT =(brDok??"").Length>30?brDok.Substring(0,30):(brDok??"");
            try
            {
                using var cmd=new SqlCommand(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,
     duguje,potrazuje,brojdok,opis,valuta,Placeno,Placeno_Dio,Placeno_NE,Uplaceno)
VALUES(@b,@r,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v,0,0,1,0)",c,t);
                cmd.Parameters.AddWithValue("@b",brNal);cmd.Parameters.AddWithValue("@r",rbr);
                cmd.Parameters.AddWithValue("@dn",dat);cmd.Parameters.AddWithValue("@k",km);
                cmd.Parameters.AddWithValue("@ta",ta);cmd.Parameters.AddWithValue("@a",an);
                cmd.Parameters.AddWithValue("@d",dug);cmd.Parameters.AddWithValue("@p",pot);
                cmd.Parameters.AddWithValue("@bd",(object)dokT??DBNull.Value);
                cmd.Parameters.AddWithValue("@o",(object)opisT??DBNull.Value);
                cmd.Parameters.AddWithValue("@v",val);
                cmd.ExecuteNonQuery();
            }
            catch {
                using var cmd2=new SqlCommand(@"
INSERT INTO dbo.GlavnaKnjiga
    (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta)
VALUES(@b,@r,@dn,@k,@ta,@a,@d,@p,@bd,@o,@v)",c,t);
                cmd2.Parameters.AddWithValue("@b",brNal);cmd2.Parameters.AddWithValue("@r",rbr);
                cmd2.Parameters.AddWithValue("@dn",dat);cmd2.Parameters.AddWithValue("@k",km);
                cmd2.Parameters.AddWithValue("@ta",ta);cmd2.Parameters.AddWithValue("@a",an);
                cmd2.Parameters.AddWithValue("@d",dug);cmd2.Parameters.AddWithValue("@p",pot);
                cmd2.Parameters.AddWithValue("@bd",(object)dokT??DBNull.Value);
                cmd2.Parameters.AddWithValue("@o",(object)opisT??DBNull.Value);
                cmd2.Parameters.AddWithValue("@v",val);
                cmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Spends the amount over the grid's selected rows, or all rows, in enumeration order. Rows
        /// whose remainder fits are closed fully and the amount is reduced; the first row that
        /// doesn't fit is paid partially and ends the loop. Example: 900 over items of 500 and 600
        /// closes the first and adds 400 to the second's Uplaceno.
        /// </summary>
        private static void Placeno(SqlConnection c,SqlTransaction t,DataGridView grid,decimal iznos)
        {
            Services.UserAccess.Demand("Create");
            decimal ost=iznos;
            // The rows' remainders come from the grid as loaded, not from a fresh database read.
            var src=grid.SelectedRows.Count>0?(System.Collections.IEnumerable)grid.SelectedRows:grid.Rows;
            foreach(DataGridViewRow row in src)
            {
                if (ost<=0) return;
                try
                {
                    int id=Convert.ToInt32(row.Cells["ID_GK"].Value);
                    int rb=Convert.ToInt32(row.Cells["Rbr"].Value);
                    // Compensation grids carry Ostatak and the cession grid carries Iznos.
                    string col=grid.Columns.Contains("Ostatak")?"Ostatak":"Iznos";
                    decimal ost2=Convert.ToDecimal(row.Cells[col].Value);
                    // Zero or negative remainders are skipped and consume nothing.
                    if (ost2<=0) continue;
                    if (ost>=ost2) {
                        using var cmd=new SqlCommand("UPDATE dbo.GlavnaKnjiga SET Placeno=1,Placeno_Dio=0,Uplaceno=ISNULL(duguje,0)-ISNULL(potrazuje,0) WHERE brnal=@b AND rbr=@r",c,t);
                        cmd.Parameters.AddWithValue("@b",id);cmd.Parameters.AddWithValue("@r",rb);cmd.ExecuteNonQuery();
                        ost-=ost2;
                    } else {
                        // The payment takes the sign of the line's balance, so a credit-side item
                        // gets −@i and its remainder still shrinks toward zero.
                        using var cmd=new SqlCommand("UPDATE dbo.GlavnaKnjiga SET Uplaceno=ISNULL(Uplaceno,0)+CASE WHEN ISNULL(duguje,0)-ISNULL(potrazuje,0)>=0 THEN @i ELSE -@i END,Placeno_Dio=1 WHERE brnal=@b AND rbr=@r",c,t);
                        cmd.Parameters.AddWithValue("@i",ost);cmd.Parameters.AddWithValue("@b",id);cmd.Parameters.AddWithValue("@r",rb);cmd.ExecuteNonQuery();
                        ost=0;
                    }
                }
                catch { throw; }
            }
        }

        // Provjerava da stavke u grid-u pripadaju zadanom komitentu
        private static bool GridZa(DataGridView grid, string tip, int sifra)
        {
            // Every row must match code and trimmed type, compared via ToD against the code; an
            // empty grid passes.
            foreach (DataGridViewRow r in grid.Rows)
                if (ToD(r.Cells["Analitika"].Value) != sifra || (r.Cells["Tip"].Value?.ToString().Trim() ?? "") != (tip ?? "").Trim()) return false;
            return true;
        }

        // Dobavlja konto iz selektiranog reda grid-a
        private string KontoDajGrid(DataGridView grid, string def)
        {
            // Returns the Konto of the first selected row, or of the first row when none are
            // selected. A null cell gives def and a DBNull cell gives an empty string. An empty
            // grid, or a missing column on every row, gives def.
            var src = grid.SelectedRows.Count > 0 ? (System.Collections.IEnumerable)grid.SelectedRows : grid.Rows;
            foreach (DataGridViewRow r in src)
            {
                try { return r.Cells["Konto"].Value?.ToString()?.Trim() ?? def; } catch {}
            }
            return def;
        }

        // ── EXPORT I PREGLED ─────────────────────────────────

        private void OtvoriPregled()
        {
            // Opens as an MDI child when this form has an MDI parent, otherwise as a modal dialog
            // owned by this form.
            var frm = new FrmKompenzacijePregled();
            frm.MdiParent = this.MdiParent;
            if (frm.MdiParent != null) frm.Show(); else frm.ShowDialog(this);
        }

        private void Export()
        {
            // Exports the customer grid for compensation and the cedent grid for cession; the
            // DataTable cast relies on the loaders binding a DataTable.
            var grid = tabTip.SelectedIndex == 0 ? gridPotr : gridCesPotr;
            if (grid.DataSource != null)
                ExportHelper.ExportujExcel(
                    (System.Data.DataTable)grid.DataSource,
                    tabTip.SelectedIndex == 0 ? "Kompenzacija" : "Cesija",
                    null);
        }

        // ── HELPERI UI ────────────────────────────────────────

        private ComboBox Cmb(Panel p, int x, int y, int w, string defaultTip = "K")
        {
            // Drop-down list bound to dbo.TipKomitenta, with TIP as value and OPIS as text. A
            // failed query leaves the combo empty.
            var cmb = new ComboBox { Location = new Point(x, y), Width = w, DropDownStyle = ComboBoxStyle.DropDownList };
            try
            {
                // Učitaj tip i naziv; na nepoznate TIP šifre ne bacaj grešku
                var dt = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT DISTINCT TIP, OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                cmb.DataSource = dt;
                cmb.DisplayMember = "OPIS"; cmb.ValueMember = "TIP";
                // Postaviti default tip
                if (!string.IsNullOrEmpty(defaultTip))
                    foreach (System.Data.DataRowView item in cmb.Items)
                        if (item.Row["TIP"].ToString().Trim() == defaultTip)
                        { cmb.SelectedItem = item; break; }
            }
            catch {}
            p.Controls.Add(cmb);
            return cmb;
        }

        /// <summary>
        /// Wraps a grid with a title bar and a total label, returned through lblUk; the grid is
        /// added first so it fills between the two docked bars.
        /// </summary>
        private Panel GridPanel(DataGridView grid, string naslov, out Label lblUk)
        {
            var pnl=new Panel{Dock=DockStyle.Fill};
            var ph=new Panel{Dock=DockStyle.Top,Height=24,BackColor=Color.FromArgb(50,65,90)};
            ph.Controls.Add(new Label{Text="  "+naslov,Dock=DockStyle.Left,ForeColor=Color.White,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),AutoSize=true});
            lblUk=new Label{Dock=DockStyle.Bottom,Height=22,BackColor=Color.FromArgb(240,244,255),Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=Color.FromArgb(24,95,165),TextAlign=ContentAlignment.MiddleRight,Padding=new Padding(0,0,8,0),Text="Ukupno: 0,00 KM"};
            pnl.Controls.Add(grid);pnl.Controls.Add(lblUk);pnl.Controls.Add(ph);
            return pnl;
        }

        /// <summary>
        /// Read-only with full-row multi-selection; that selection feeds Suma, KontoDajGrid and
        /// Placeno.
        /// </summary>
        private DataGridView Grid() => new DataGridView
        {
            Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
            RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,
            MultiSelect=true,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
            Font=new Font("Segoe UI",8.5f),RowTemplate={Height=22},
            AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(248,249,252)},
            ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(40,55,80),ForeColor=Color.White,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),Padding=new Padding(4)},
            EnableHeadersVisualStyles=false
        };

        /// <summary>
        /// Adds a coloured, bold button to the strip and returns it so the caller can wire Click.
        /// </summary>
        private ToolStripButton TsBtn(ToolStrip ts,string t,Color c)
        {
            var b=new ToolStripButton(t){BackColor=c,ForeColor=Color.White,Font=new Font("Segoe UI",9f,FontStyle.Bold),Margin=new Padding(3,2,3,2),Padding=new Padding(10,4,10,4)};
            ts.Items.Add(b);return b;
        }

        /// <summary>
        /// Labels sit three pixels lower than the inputs at the same y so their text lines up.
        /// </summary>
        private static void L(Panel p,string t,int x,int y){p.Controls.Add(new Label{Text=t,Location=new Point(x,y+3),AutoSize=true,Font=new Font("Segoe UI",8f),ForeColor=Color.FromArgb(80,80,80)});}
        private static TextBox TB(Panel p,int x,int y,int w,string v){var tb=new TextBox{Location=new Point(x,y),Width=w,Text=v};p.Controls.Add(tb);return tb;}
        /// <summary>
        /// Right-aligned bold amount box that starts at "0,00".
        /// </summary>
        private static TextBox TBD(Panel p,int x,int y,int w){var tb=new TextBox{Location=new Point(x,y),Width=w,Text="0,00",Font=new Font("Segoe UI",9.5f,FontStyle.Bold),TextAlign=HorizontalAlignment.Right};p.Controls.Add(tb);return tb;}
        private static DateTimePicker DTP(Panel p,int x,int y,DateTime v){var d=new DateTimePicker{Location=new Point(x,y),Width=100,Format=DateTimePickerFormat.Short,Value=v};p.Controls.Add(d);return d;}
        private static Button Btn(Panel p,string t,Color c,int x,int y,int w,int h){var b=new Button{Text=t,Location=new Point(x,y),Width=w,Height=h,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",8f)};b.FlatAppearance.BorderSize=0;p.Controls.Add(b);return b;}
        private static Button BtnDot(Panel p,int x,int y){var b=new Button{Text="...",Location=new Point(x,y),Width=24,Height=22,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(230,238,250),Font=new Font("Segoe UI",7.5f)};b.FlatAppearance.BorderColor=Color.FromArgb(180,200,230);p.Controls.Add(b);return b;}
        /// <summary>
        /// Name label, two pixels lower than the inputs; its text is set by the partner loaders.
        /// </summary>
        private static Label Lbl2(Panel p,int x,int y,int w,Color c){var l=new Label{Location=new Point(x,y+2),Width=w,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=c};p.Controls.Add(l);return l;}
        /// <summary>
        /// Missing columns are ignored, so a grid bound to another result shape still works.
        /// </summary>
        private static void HideColumns(DataGridView g,params string[] cols){foreach(var c in cols)try{g.Columns[c].Visible=false;}catch{}}
        private static void FmtDec(DataGridView g,string col){try{g.Columns[col].DefaultCellStyle.Format="#,##0.00";g.Columns[col].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;g.Columns[col].Width=95;}catch{}}
        private static void FmtDate(DataGridView g,params string[] cols){foreach(var c in cols)try{g.Columns[c].DefaultCellStyle.Format="dd.MM.yy";g.Columns[c].Width=72;}catch{}}
        /// <summary>
        /// Every dot is dropped as a group separator and the comma becomes the decimal point.
        /// Example: "1.234,50" becomes "1234.50", which parses to 1234.50.
        /// </summary>
        private static bool Dec(string s,out decimal d){d=0;s=(s??"").Replace(".","").Replace(",",".");return decimal.TryParse(s,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out d);}
        /// <summary>
        /// Anything that fails conversion counts as 0.
        /// </summary>
        private static decimal ToD(object o){try{return Convert.ToDecimal(o);}catch{return 0;}}
        /// <summary>
        /// Null values are sent as DBNull.
        /// </summary>
        private static SqlParameter P(string n,object v)=>new SqlParameter(n,v??DBNull.Value);
    }
}
