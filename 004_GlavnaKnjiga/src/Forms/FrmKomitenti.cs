/*
 * Runs a Windows Forms maintenance screen for the dbo.Komitenti table, where each record is keyed
 * by the pair TIP and SIFRA. The type filter and search box re-run UcitajListu, which fills the
 * grid. Clicking a row makes PopuniFormu load the full record into the bottom panel and remember
 * its key in _izvorniTip/_izvornaSifra. IzmijeniOdabrani switches to edit mode only after that
 * load has succeeded. AkcijaSnimi then either updates the remembered key or inserts a new record,
 * proposing a code of highest-existing-plus-one per type. _popunjavanjeForme stops the type combo
 * from proposing a code while controls are being filled in code.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    /// <summary>
    /// Relies on grid, toolStrip, btnSnimi, btnOtkazi, lblStatus and _izmjena inherited from
    /// CrudBase, and overrides its list, form, save, delete and focus hooks.
    /// </summary>
    public class FrmKomitenti : CrudBase
    {
        private TextBox txtTrazi;
        private ComboBox cmbTipFilter;

        private TextBox txtTip, txtSifra, txtNaz1, txtNaz2, txtNaz3,
                        txtPosta, txtNaz5, txtPdvBroj, txtKonto, txtProtukonto;
        private ComboBox cmbPdv;
        private ComboBox cmbTipForma;
        private Label lblTipNaziv;
        private ToolStripButton btnIzmijeni;
        /// <summary>
        /// Stays true while PopuniFormu sets controls, so the type combo's change handler does not
        /// call PredloziSifru and overwrite a code that was just loaded.
        /// </summary>
        private bool _popunjavanjeForme;
        /// <summary>
        /// Key of the record currently loaded into the form; both are null when nothing is loaded
        /// or the lookup failed. In update mode AkcijaSnimi uses these rather than the form fields,
        /// so the UPDATE always targets the loaded row.
        /// </summary>
        private string _izvorniTip;
        private int? _izvornaSifra;
        /// <summary>
        /// Form-panel Save and Cancel buttons, which are enabled only between FokusirajPrvoPolje
        /// and ZavrsiUredjivanje.
        /// </summary>
        private Button btnSnimiForma;
        private Button btnOtkaziForma;

        public FrmKomitenti()
        {
            Text = "Šifarnik komitenata";
            // Both panels must exist before IzgradiFilter and IzgradiFormu, which add their
            // controls to them.
            pnlFilter = new Panel { Dock=DockStyle.Top, Height=44, BackColor=Color.White,
                                    Padding=new Padding(8,7,8,4) };
            pnlForma  = new Panel { Dock=DockStyle.Bottom, Height=220, BackColor=Color.White,
                                    Padding=new Padding(12,10,12,10) };
            IzgradiFilter();
            IzgradiFormu();
            // toolStrip and grid are used only after this call.
            InicijalizirajBase();
            btnIzmijeni = new ToolStripButton("✎  Izmijeni")
            {
                BackColor=Color.FromArgb(24,95,165), ForeColor=Color.White,
                DisplayStyle=ToolStripItemDisplayStyle.Text, Padding=new Padding(8,2,8,2)
            };
            // Index 1 places the Edit button second in the tool strip.
            toolStrip.Items.Insert(1, btnIzmijeni);
            btnIzmijeni.Click += (s,e) => IzmijeniOdabrani();

            // Header clicks give RowIndex -1. While btnSnimi is enabled (entry or edit in
            // progress), clicks are ignored so unsaved input is not replaced.
            grid.CellClick += (s,e) => { if (e.RowIndex>=0 && !btnSnimi.Enabled)
                PopuniFormu(grid.Rows[e.RowIndex]); };
            grid.CellDoubleClick += (s,e) => { if (e.RowIndex>=0) IzmijeniOdabrani(); };
            // When the form opens, the form panel shows the current row, or the only row if none
            // is current.
            Load += (s,e) =>
            {
                if (grid.CurrentRow != null) PopuniFormu(grid.CurrentRow);
                else if (grid.Rows.Count == 1) PopuniFormu(grid.Rows[0]);
            };
            // The inherited Cancel button also restores the enabled states that FokusirajPrvoPolje
            // turned off.
            btnOtkazi.Click += (s,e) => ZavrsiUredjivanje();
            btnSnimiForma.Enabled = false;
            btnOtkaziForma.Enabled = false;

            try { AppHelper.PostaviIkonu(this); } catch { }
        }

        private void IzgradiFilter()
        {
            var row = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight,
                                            WrapContents=false };
            row.Controls.Add(Lbl("Tip:"));
            cmbTipFilter = new ComboBox { Width=165, DropDownStyle=ComboBoxStyle.DropDownList,
                                          Font=new Font("Segoe UI",9F) };
            // The combo is filled before its SelectedIndexChanged handler is attached, so the
            // initial binding does not trigger a list reload.
            PuniTipoveFilter();
            cmbTipFilter.SelectedIndexChanged += (s,e) => UcitajListu();
            row.Controls.Add(cmbTipFilter);
            row.Controls.Add(new Panel { Width=8, Height=1 });

            row.Controls.Add(Lbl("Traži:"));
            txtTrazi = new TextBox { Width=240, Font=new Font("Segoe UI",9F) };
            txtTrazi.TextChanged += (s,e) => UcitajListu();
            row.Controls.Add(txtTrazi);
            row.Controls.Add(new Panel { Width=6, Height=1 });

            var btnNovi = Dugme("＋  Novi", Color.FromArgb(15,109,56), Color.White);
            btnNovi.Click += (s,e) => AkcijaNoviRed();
            row.Controls.Add(btnNovi);

            pnlFilter.Controls.Add(row);
        }

        /// <summary>
        /// Puni filter combo sa postojećim tipovima komitenata.
        /// </summary>
        private void PuniTipoveFilter()
        {
            var dt = new DataTable();
            dt.Columns.Add("TIP"); dt.Columns.Add("OPIS");
            // The leading item has an empty TIP, which UcitajListu's query treats as "no type
            // filter".
            dt.Rows.Add("", "-- Svi tipovi --");
            try
            {
                var tp = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TIP,OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                foreach (DataRow r in tp.Rows)
                    dt.Rows.Add(r["TIP"].ToString(), r["OPIS"].ToString());
            }
            catch { }
            cmbTipFilter.DataSource    = dt;
            cmbTipFilter.DisplayMember = "OPIS";
            cmbTipFilter.ValueMember   = "TIP";
        }

        protected override void UcitajListu()
        {
            try
            {
                // Null-conditionals let this run even before the filter controls exist, falling
                // back to empty strings, which match everything.
                var tip = cmbTipFilter?.SelectedValue?.ToString() ?? "";
                var trazi = txtTrazi?.Text ?? "";
                // A non-empty search text matches names and VAT numbers anywhere in the text, but
                // codes only by prefix. For example, "12" matches SIFRA 12, 120 and 1234, and any
                // name containing "12".
                var dt = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT k.TIP, ISNULL(tk.OPIS,'') AS [Tip naziv], k.SIFRA,
    LTRIM(RTRIM(ISNULL(k.NAZ1,''))) AS [Naziv],
    ISNULL(k.NAZ5,'') AS [Grad],
    ISNULL(k.PDVBROJ,'') AS [PDV broj],
    ISNULL(k.konto,'') AS [Konto]
FROM dbo.Komitenti k
LEFT JOIN dbo.TipKomitenta tk ON tk.TIP=k.TIP
WHERE (@tip='' OR k.TIP=@tip)
  AND (@t='' OR k.NAZ1 LIKE '%'+@t+'%'
    OR CAST(k.SIFRA AS varchar) LIKE @t+'%'
    OR k.PDVBROJ LIKE '%'+@t+'%')
ORDER BY k.TIP, k.SIFRA",
                    new SqlParameter("@tip", tip), new SqlParameter("@t", trazi));
                PrikaziUGrid(dt);
                try {
                    // If a column name is absent, the resize is skipped rather than reported.
                    grid.Columns["TIP"].Width=35; grid.Columns["Tip naziv"].Width=150;
                    grid.Columns["SIFRA"].Width=55; grid.Columns["Naziv"].Width=260;
                    grid.Columns["Grad"].Width=120; grid.Columns["PDV broj"].Width=120;
                    grid.Columns["Konto"].Width=80;
                } catch { }
                // Popuni formu prvim redom ako forma nije u Novi režimu
                if (btnSnimi != null && !btnSnimi.Enabled)
                {
                    // Falls back to the first row when there is no current row.
                    if (grid.Rows.Count > 0)
                        PopuniFormu(grid.CurrentRow ?? grid.Rows[0]);
                    if (btnIzmijeni != null) btnIzmijeni.Enabled = grid.Rows.Count > 0;
                }
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        private void IzgradiFormu()
        {
            // Controls use absolute positions; each form row is 32 pixels below the previous one.
            pnlForma.Controls.Clear();

            // Red 0: info
            pnlForma.Controls.Add(new Label { Text="Unos / izmjena komitenta",
                Left=0, Top=4, AutoSize=true, ForeColor=Color.FromArgb(24,95,165),
                Font=new Font("Segoe UI",9F,FontStyle.Bold) });

            // Red 1: Tip (dropdown iz TipKomitenta tabele)
            int y = 28;
            Lf("Tip:", 8, y);
            cmbTipForma = new ComboBox { Left=40, Top=y, Width=200,
                DropDownStyle=ComboBoxStyle.DropDownList, Font=new Font("Segoe UI",9F) };
            PuniTipoveForma(cmbTipForma);
            // Proposes a new code only when the user changes the type while entering a new record.
            // Programmatic changes and edit mode are excluded.
            cmbTipForma.SelectedIndexChanged += (s,e) => {
                if (!_popunjavanjeForme && !_izmjena && btnSnimi != null && btnSnimi.Enabled)
                    PredloziSifru();
            };
            pnlForma.Controls.Add(cmbTipForma);

            lblTipNaziv = new Label { Left=248, Top=y+3, Width=0, Height=0 };
            pnlForma.Controls.Add(lblTipNaziv);

            Lf("Šifra:", 258, y);
            txtSifra = new TextBox { Left=300, Top=y, Width=70,
                Font=new Font("Consolas",9.5F) };
            pnlForma.Controls.Add(txtSifra);

            Lf("PDV broj:", 386, y);
            txtPdvBroj = new TextBox { Left=452, Top=y, Width=140, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtPdvBroj);

            Lf("PDV st.:", 610, y);
            cmbPdv = new ComboBox { Left=662, Top=y, Width=175,
                DropDownStyle=ComboBoxStyle.DropDownList, Font=new Font("Segoe UI",9F) };
            // The item index (0, 1 or 2) is what AkcijaSnimi stores in the PDV column, and what
            // PopuniFormu maps back.
            cmbPdv.Items.AddRange(new object[]{ "0–Nije obveznik","1–PDV obveznik","2–Inostranstvo" });
            cmbPdv.SelectedIndex = 0;
            pnlForma.Controls.Add(cmbPdv);
            y += 32;

            // Red 2: Naziv 1, 2, 3
            Lf("Naziv 1:", 8, y);
            txtNaz1 = new TextBox { Left=70, Top=y, Width=290, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtNaz1);
            Lf("Naziv 2:", 376, y);
            txtNaz2 = new TextBox { Left=436, Top=y, Width=200, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtNaz2);
            Lf("Naziv 3:", 652, y);
            txtNaz3 = new TextBox { Left=710, Top=y, Width=200, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtNaz3);
            y += 32;

            // Red 3: Grad + konto
            Lf("Poštanski:", 8, y);
            txtPosta = new TextBox { Left=82, Top=y, Width=80, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtPosta);
            Lf("Grad:", 178, y);
            txtNaz5 = new TextBox { Left=218, Top=y, Width=200, Font=new Font("Segoe UI",9F) };
            pnlForma.Controls.Add(txtNaz5);
            Lf("Konto:", 435, y);
            txtKonto = new TextBox { Left=480, Top=y, Width=90, Font=new Font("Consolas",9.5F) };
            pnlForma.Controls.Add(txtKonto);
            // The account lookup writes the trimmed "Konto" value of the chosen row. Cancelling
            // the lookup leaves the textbox unchanged.
            BtnL(578, y).Click += (s,e) => { var lk = FrmLookup.ZaKonto(""); if (lk.ShowDialog() == DialogResult.OK && lk.OdabraniRed != null) txtKonto.Text = lk.OdabraniRed["Konto"].ToString().Trim(); };
            Lf("Protukonto:", 616, y);
            txtProtukonto = new TextBox { Left=698, Top=y, Width=90,
                Font=new Font("Consolas",9.5F) };
            pnlForma.Controls.Add(txtProtukonto);
            BtnL(796, y).Click += (s,e) => { var lk = FrmLookup.ZaKonto(""); if (lk.ShowDialog() == DialogResult.OK && lk.OdabraniRed != null) txtProtukonto.Text = lk.OdabraniRed["Konto"].ToString().Trim(); };
            y += 36;

            // Akcije dugmad — lijevo, odmah ispod forme (KRITIČNO: bez ovih nema snimanja)
            btnSnimiForma  = Dugme("✔  Snimi",   Color.FromArgb(24,95,165),  Color.White);
            btnSnimiForma.Left = 8; btnSnimiForma.Top = y;
            btnSnimiForma.Click += (s,e) => AkcijaSnimi();
            pnlForma.Controls.Add(btnSnimiForma);

            btnOtkaziForma = Dugme("↩  Otkaži",  Color.FromArgb(100,100,100),Color.White);
            btnOtkaziForma.Left = 115; btnOtkaziForma.Top = y;
            // After the base cancel action, the grid, filter and type combo are re-enabled.
            btnOtkaziForma.Click += (s,e) => { AkcijaOtkazi(); ZavrsiUredjivanje(); };
            pnlForma.Controls.Add(btnOtkaziForma);
        }

        /// <summary>
        /// Puni combo sa tipovima u obliku "TIP – OPIS".
        /// </summary>
        private void PuniTipoveForma(ComboBox cmb)
        {
            try
            {
                var dt = new DataTable();
                dt.Columns.Add("TIP"); dt.Columns.Add("OPIS");
                var tp = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TIP,OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                foreach (DataRow r in tp.Rows)
                    dt.Rows.Add(r["TIP"].ToString(), r["TIP"].ToString() + " – " + r["OPIS"].ToString());
                cmb.DataSource    = dt;
                cmb.DisplayMember = "OPIS";
                cmb.ValueMember   = "TIP";
            }
            catch { }
        }

        /// <summary>
        /// Labels are placed 3 pixels lower than their y so they line up with the text of the
        /// adjacent input.
        /// </summary>
        private void Lf(string t, int x, int y)
        { pnlForma.Controls.Add(new Label { Text=t, Left=x, Top=y+3, AutoSize=true,
            Font=new Font("Segoe UI",8.5F), ForeColor=Color.FromArgb(80,80,80) }); }

        // Mini lookup dugme
        private Button BtnL(int x, int y)
        {
            var b = new Button { Text="▼", Left=x, Top=y, Width=24, Height=22,
                FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(230,238,250),
                Font=new Font("Segoe UI",7.5F) };
            b.FlatAppearance.BorderColor = Color.FromArgb(180,200,230);
            pnlForma.Controls.Add(b);
            return b;
        }

        protected override void PopuniFormu(DataGridViewRow red)
        {
            // Returns early if the form controls have not been built yet.
            if (cmbTipForma == null) return;
            _popunjavanjeForme = true;
            try
            {
                txtSifra.ReadOnly = false;
                // A null row means new-record mode. The type comes from the filter when a specific
                // type is filtered, otherwise the form keeps its current type, and a fresh code is
                // proposed.
                if (red == null)
                {
                    _izvorniTip = null;
                    _izvornaSifra = null;
                    var filterTip = cmbTipFilter?.SelectedValue?.ToString()?.Trim() ?? "";
                    var formaTip = cmbTipForma.SelectedValue?.ToString()?.Trim() ?? "";
                    OdaberiTipForme(filterTip.Length > 0 ? filterTip : formaTip);
                    txtSifra.Text = txtNaz1.Text = txtNaz2.Text = txtNaz3.Text = "";
                    txtPosta.Text = txtNaz5.Text = txtPdvBroj.Text = txtKonto.Text = txtProtukonto.Text = "";
                    cmbPdv.SelectedIndex = 0;
                    PredloziSifru();
                    return;
                }
                try
                {
                    string tip = red.Cells["TIP"].Value?.ToString()?.Trim() ?? "";
                    int sifra = Convert.ToInt32(red.Cells["SIFRA"].Value);
                    // The original key is cleared before the query. A failed or empty lookup
                    // therefore leaves no stale key, and IzmijeniOdabrani checks for this.
                    _izvorniTip = null;
                    _izvornaSifra = null;

                    var dt = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT * FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                        new SqlParameter("@t",tip), new SqlParameter("@s",sifra));
                    // If the record no longer exists, the previous field values stay visible but
                    // the key remains null.
                    if (dt.Rows.Count==0) return;
                    var r = dt.Rows[0];
                    _izvorniTip = tip;
                    _izvornaSifra = sifra;

                    // Matches the trimmed TIP exactly and is case-sensitive, unlike
                    // OdaberiTipForme.
                    foreach (DataRowView item in cmbTipForma.Items)
                        if (item.Row["TIP"].ToString().Trim()==tip)
                        { cmbTipForma.SelectedItem=item; break; }

                    txtSifra.Text = r["SIFRA"].ToString();
                    // The code of an existing record is locked because updates are keyed by it.
                    txtSifra.ReadOnly = true;
                    txtNaz1.Text = r["NAZ1"]?.ToString()??"";
                    txtNaz2.Text = r["NAZ2"]?.ToString()??"";
                    txtNaz3.Text = r["NAZ3"]?.ToString()??"";
                    txtPosta.Text = r["POSTA"]?.ToString()??"";
                    txtNaz5.Text = r["NAZ5"]?.ToString()??"";
                    txtPdvBroj.Text = r["PDVBROJ"]?.ToString()??"";
                    txtKonto.Text = r["konto"]?.ToString()?.Trim()??"";
                    txtProtukonto.Text = r["PROTUKONTO"]?.ToString()?.Trim()??"";
                    // A NULL PDV counts as 0. A value outside 0–2 leaves the combo's previous
                    // selection.
                    int pdv = r["PDV"]==DBNull.Value ? 0 : Convert.ToInt32(r["PDV"]);
                    if (pdv>=0 && pdv<cmbPdv.Items.Count) cmbPdv.SelectedIndex = pdv;
                }
                catch (Exception ex) { PrikaziGresku(ex); }
            }
            finally
            {
                _popunjavanjeForme = false;
            }
        }

        private void OdaberiTipForme(string tip)
        {
            foreach (DataRowView item in cmbTipForma.Items)
            {
                // Matching is case-insensitive. If nothing matches, the current selection is kept,
                // or the first item is chosen when nothing is selected.
                if (string.Equals(item.Row["TIP"].ToString().Trim(), tip, StringComparison.OrdinalIgnoreCase))
                {
                    cmbTipForma.SelectedItem = item;
                    return;
                }
            }
            if (cmbTipForma.SelectedIndex < 0 && cmbTipForma.Items.Count > 0)
                cmbTipForma.SelectedIndex = 0;
        }

        private int SljedecaSifra(string tip)
        {
            // Sifra je int; nova sifra je najveća postojeća+1 za tip
            var r = DatabaseManager.Instance.IzvrsiUpit(
                "SELECT ISNULL(MAX(CAST(SIFRA AS bigint)),0)+1 FROM dbo.Komitenti WHERE TIP=@t",
                P("@t", tip));
            // Math.Max forces at least 1, so a highest code of -5 gives 1 rather than -4.
            long naredna = Math.Max(1L, Convert.ToInt64(r.Rows[0][0]));
            // When the highest code is 2147483647, the next value 2147483648 cannot fit in an int,
            // so this throws.
            if (naredna > int.MaxValue)
                throw new InvalidOperationException("Nema slobodne naredne šifre za tip " + tip + ".");
            return (int)naredna;
        }

        private void PredloziSifru()
        {
            string tip = cmbTipForma.SelectedValue?.ToString()?.Trim() ?? "";
            // With no type selected, the code textbox is left as it is.
            if (tip.Length == 0) return;
            try { txtSifra.Text = SljedecaSifra(tip).ToString(); }
            catch (Exception ex) { txtSifra.Clear(); PrikaziGresku(ex); }
        }

        private void IzmijeniOdabrani()
        {
            // Falls back from the current row to the first selected row, and then to the only row
            // in the grid.
            var red = grid.CurrentRow ?? (grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : null) ?? (grid.Rows.Count == 1 ? grid.Rows[0] : null);
            if (red == null) { MessageBox.Show("Odaberite zapis za izmjenu."); return; }
            grid.CurrentCell = red.Cells["SIFRA"];
            red.Selected = true;
            PopuniFormu(red);
            // Edit mode starts only if PopuniFormu actually loaded the record and set its key.
            if (!_izvornaSifra.HasValue) return;
            _izmjena = true;
            PostaviStanjeForma(true);
            FokusirajPrvoPolje();
        }

        private void ZavrsiUredjivanje()
        {
            grid.Enabled = true;
            pnlFilter.Enabled = true;
            cmbTipForma.Enabled = true;
            btnSnimiForma.Enabled = false;
            btnOtkaziForma.Enabled = false;
            if (btnIzmijeni != null) btnIzmijeni.Enabled = true;
        }

        /// <summary>
        /// Validates the type and name first. Update mode writes to the remembered original key.
        /// Insert mode takes the typed code or computes the next one, and refuses codes that
        /// already exist.
        /// </summary>
        protected override void AkcijaSnimi()
        {
            // Without "Edit" access this returns silently.
            if (!UserAccess.Check("Edit")) return;
            if (cmbTipForma.SelectedValue == null) { MessageBox.Show("Odaberite tip!"); return; }
            var tip = cmbTipForma.SelectedValue.ToString().Trim();
            if (tip.Length == 0) { MessageBox.Show("Odaberite tip!"); return; }
            if (string.IsNullOrWhiteSpace(txtNaz1.Text)) {
                MessageBox.Show("Unesite naziv!"); return; }
            try
            {
                if (_izmjena)
                {
                    if (!_izvornaSifra.HasValue || string.IsNullOrWhiteSpace(_izvorniTip))
                        throw new InvalidOperationException("Nije odabran zapis za izmjenu.");
                    int izmjenaSifra = _izvornaSifra.Value;
                    // TIP and SIFRA are never changed by the UPDATE; the original key replaces
                    // whatever the form shows. SYNC is reset to 0 on every save.
                    tip = _izvorniTip;
                    DatabaseManager.Instance.IzvrsiNaredbu(@"
UPDATE dbo.Komitenti SET NAZ1=@n1,NAZ2=@n2,NAZ3=@n3,POSTA=@po,NAZ5=@n5,
    PDVBROJ=@pdv,konto=@k,PROTUKONTO=@pk,PDV=@ps,SYNC=0
WHERE TIP=@tip AND SIFRA=@s",
                    P("@tip",tip), P("@s",izmjenaSifra),
                    P("@n1",txtNaz1.Text), P("@n2",txtNaz2.Text), P("@n3",txtNaz3.Text),
                    P("@po",txtPosta.Text), P("@n5",txtNaz5.Text), P("@pdv",txtPdvBroj.Text),
                    P("@k",txtKonto.Text), P("@pk",txtProtukonto.Text), P("@ps",cmbPdv.SelectedIndex));
                }
                else
                {
                    int noviSifra;
                    // A blank code gets the next free one. A non-numeric or negative code is
                    // rejected, while 0 is accepted.
                    if (string.IsNullOrWhiteSpace(txtSifra.Text))
                        noviSifra = SljedecaSifra(tip);
                    else if (!int.TryParse(txtSifra.Text, out noviSifra) || noviSifra < 0)
                    {
                        MessageBox.Show("Šifra mora biti cijeli broj, nula ili veći.");
                        return;
                    }

                    // If the key already exists, the insert is abandoned and a new code is
                    // proposed, rather than overwriting the record.
                    var postojeci = DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT TOP 1 SIFRA FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                        P("@t", tip), P("@s", noviSifra));
                    if (postojeci.Rows.Count > 0)
                    {
                        PredloziSifru();
                        MessageBox.Show("Šifra " + tip + "/" + noviSifra + " već postoji. Predložena je sljedeća slobodna šifra. Za postojeći zapis koristite Izmijeni.");
                        return;
                    }

                    DatabaseManager.Instance.IzvrsiNaredbu(@"
INSERT INTO dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,NAZ3,POSTA,NAZ5,PDVBROJ,konto,PROTUKONTO,PDV,SIFOPST,SYNC)
VALUES(@tip,@s,@n1,@n2,@n3,@po,@n5,@pdv,@k,@pk,@ps,0,0)",
                    P("@tip",tip), P("@s",noviSifra),
                    P("@n1",txtNaz1.Text), P("@n2",txtNaz2.Text), P("@n3",txtNaz3.Text),
                    P("@po",txtPosta.Text), P("@n5",txtNaz5.Text), P("@pdv",txtPdvBroj.Text),
                    P("@k",txtKonto.Text), P("@pk",txtProtukonto.Text), P("@ps",cmbPdv.SelectedIndex));
                    // Writes back an automatically chosen code so that the log entry and the row
                    // reselection below use it.
                    txtSifra.Text = noviSifra.ToString();
                }
                AppHelper.UpisRegLog("Komitent " + tip + "/" + txtSifra.Text + " snimljen");
                // Captured before reloading, because UcitajListu and PopuniFormu rewrite the form
                // fields.
                string snSifra = txtSifra.Text, snNaziv = txtNaz1.Text;
                // Edit mode is left before UcitajListu, whose form refresh runs only while
                // btnSnimi is disabled.
                PostaviStanjeForma(false);
                ZavrsiUredjivanje();
                UcitajListu();
                // Reselects the saved row by its trimmed TIP and its code as text, and reloads it
                // into the form.
                foreach (DataGridViewRow r in grid.Rows)
                    if (r.Cells["TIP"].Value?.ToString()?.Trim()==tip &&
                        r.Cells["SIFRA"].Value?.ToString()==snSifra)
                    { grid.CurrentCell = r.Cells["SIFRA"]; r.Selected = true; PopuniFormu(r); break; }
                lblStatus.Text = "Sačuvano: " + tip + "/" + snSifra + "  ·  " + snNaziv;
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void AkcijaObrisi()
        {
            if (!UserAccess.Check("Edit")) return;
            // Deletion uses the selected row, not the current cell's row.
            if (grid.SelectedRows.Count==0) { MessageBox.Show("Odaberite red!"); return; }
            string tip    = grid.SelectedRows[0].Cells["TIP"].Value?.ToString()?.Trim() ?? "";
            int    sifra  = Convert.ToInt32(grid.SelectedRows[0].Cells["SIFRA"].Value);
            string naziv  = grid.SelectedRows[0].Cells["Naziv"].Value?.ToString() ?? "";
            // Nothing is deleted unless the user confirms the dialog.
            if (!Potvrdi($"Obrisati komitenta:\n{tip}/{sifra} – {naziv}?")) return;
            try
            {
                DatabaseManager.Instance.IzvrsiNaredbu(
                    "DELETE FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",
                    P("@t",tip), P("@s",sifra));
                // After deletion the form switches to new-record mode with a freshly proposed
                // code.
                UcitajListu(); PopuniFormu(null);
                lblStatus.Text = "Obrisano.";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        protected override void FokusirajPrvoPolje()
        {
            // In edit mode the code and type are locked so the key cannot change. The grid and
            // filter are disabled until ZavrsiUredjivanje.
            txtSifra.ReadOnly = _izmjena;
            cmbTipForma.Enabled = !_izmjena;
            grid.Enabled = false;
            pnlFilter.Enabled = false;
            btnSnimiForma.Enabled = true;
            btnOtkaziForma.Enabled = true;
            if (btnIzmijeni != null) btnIzmijeni.Enabled = false;
            txtNaz1.Focus();
        }
        /// <summary>
        /// Maps null to DBNull.Value so SQL receives NULL. Because v is typed object, an int 0
        /// binds as a value rather than as an SqlDbType.
        /// </summary>
        private static SqlParameter P(string n, object v)
        { return new SqlParameter(n, v ?? DBNull.Value); }
    }
}
