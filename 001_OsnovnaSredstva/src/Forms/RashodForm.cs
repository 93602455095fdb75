/*
 * Builds a Windows Forms dialog with three tabs for taking fixed assets out of use: a write-off
 * tab, a sale tab that also produces an outgoing invoice, and a review grid of assets already sold
 * or retired. Both posting tabs use OdaberiSredstvo to pick an asset and OdaberiKonto to fill
 * account text boxes. Each tab keeps its own selection in local variables captured by its button
 * lambdas. Posting first calls the fixed-asset DAL with a callback that writes the general-ledger
 * entry, then adjusts ledger rows and the asset's Status directly through the shared database
 * manager.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;

namespace OsnovnaSredstva.Forms;

/// <summary>
/// Each tab keeps its state in locals of its own Kreiraj method, so the only state shared between
/// tabs is the database and DAL objects below.
/// </summary>
public class RashodForm : Form
{
    private TabControl _tab = null!;
    /// <summary>
    /// The shared database manager instance runs the raw queries and updates in this form, apart
    /// from the DAL calls.
    /// </summary>
    private readonly DatabaseManager _db = DatabaseManager.Instance;
    /// <summary>
    /// Fixed-asset data access; only KnjiziRashod is used here, and its returned value is shown to
    /// the user as BRNAL.
    /// </summary>
    private readonly OsnovnaSredstvaDAL _dal = new();
    /// <summary>
    /// General-ledger data access, used for the posting callback, for checking that an account
    /// exists and for checking the entry's balance.
    /// </summary>
    private readonly GlavnaKnjigaDAL _gk = new();
    /// <summary>
    /// Client (komitent) lookup, used to pull a buyer's default account by code.
    /// </summary>
    private readonly KomitentiDAL _kom = new();

    /// <summary>
    /// All three tabs are built here, so the review query in KreirajTabPregled runs as soon as the
    /// form is constructed.
    /// </summary>
    public RashodForm()
    {
        Text = "💼  Rashod / Prodaja osnovnog sredstva";
        Size = new Size(1050, 680);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        MinimumSize = new Size(900, 580);

        var pnlTop = new Panel
        {
            Dock = DockStyle.Top, Height = 46,
            BackColor = Color.FromArgb(30, 64, 115)
        };
        // The label is passed to a lambda that adds it to the header panel, so it needs no
        // variable.
        new Label
        {
            Text      = "  💼  Rashod / Prodaja osnovnog sredstva",
            ForeColor = Color.White,
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }.Also(l => pnlTop.Controls.Add(l));

        _tab = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f) };
        var tabRashod  = new TabPage("🗑️  Rashod / Otpis");
        var tabProdaja = new TabPage("💰  Prodaja — izlazna faktura");
        var tabPregled = new TabPage("📋  Pregled rashoda");
        KreirajTabRashod(tabRashod);
        KreirajTabProdaja(tabProdaja);
        KreirajTabPregled(tabPregled);
        // The tab order is fixed here: write-off, sale, review.
        _tab.TabPages.AddRange(new[] { tabRashod, tabProdaja, tabPregled });

        // The Fill-docked tab control is added before the top-docked header so the header claims
        // its strip first and the tabs fill the rest.
        Controls.Add(_tab);
        Controls.Add(pnlTop);

        HelpService.Attach(this, "rashod-prodaja.html");
    }

    /// <summary>
    /// Shows a modal picker over the assets that have Status 1 and returns the chosen row's values.
    /// On cancel, or when no row is selected, it returns the default tuple, whose idOS is 0, and
    /// both callers use idOS == 0 to mean "nothing chosen". The current (book) value is computed in
    /// SQL for display only. The returned book value is not part of the tuple, so callers recompute
    /// it as nab - isp.
    /// </summary>
    private (int idOS, string inv, string naziv, decimal nab, decimal isp, string kNab, string kIsp, string kAmo) OdaberiSredstvo()
    {
        var frm = new Form { Text = "Odaberi osnovno sredstvo", Size = new Size(750, 480), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 9f) };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            RowHeadersVisible = false, ColumnHeadersHeight = 30, RowTemplate = { Height = 25 }
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        // Cancelling DataError keeps the grid from raising its own error dialog when a cell value
        // cannot be formatted.
        grid.DataError += (s, e) => e.Cancel = true;

        // Status 1 is the only status offered for write-off or sale, and the review tab lists only
        // 2, 3 and 4.
        var dt = _db.IzvrsiUpit(@"
              SELECT os.ID, os.InvBroj, os.Naziv,
                  os.NabavnaVrijednost, os.IspravkaVrijednosti,
                  os.NabavnaVrijednost - os.IspravkaVrijednosti AS SadVr,
                  os.KontoNabavke, os.KontoIspravke, os.KontoAmortizacije
              FROM OsnovnaSredstva os
              WHERE os.Status = 1
              ORDER BY os.InvBroj", null);
        grid.DataSource = dt;
        if (grid.Columns.Count > 0)
        {
            // The ID column stays in the bound DataTable while hidden, so it is still read back
            // from the selected row on return.
            grid.Columns["ID"].Visible = false;
            if (grid.Columns.Contains("InvBroj"))            grid.Columns["InvBroj"].Width            = 90;
            if (grid.Columns.Contains("Naziv"))              grid.Columns["Naziv"].Width              = 220;
            if (grid.Columns.Contains("NabavnaVrijednost"))  grid.Columns["NabavnaVrijednost"].Width  = 110;
            if (grid.Columns.Contains("IspravkaVrijednosti"))grid.Columns["IspravkaVrijednosti"].Width= 110;
            if (grid.Columns.Contains("SadVr"))              grid.Columns["SadVr"].Width              = 110;
        }

        var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Color.FromArgb(245, 247, 250) };
        
        var btnOK = new Button
        {
            Text = "✅  Odaberi", Location = new Point(560, 7), Size = new Size(100, 28),
            BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        btnOK.FlatAppearance.BorderSize = 0;
        // The OK button and the grid double-click close the picker the same way. Which row is
        // chosen is decided after ShowDialog returns, from the grid's selection.
        btnOK.Click += (s, e) => { frm.DialogResult = DialogResult.OK; frm.Close(); };
        
        var btnOtkazi = new Button
        {
            Text = "❌  Odustani", Location = new Point(666, 7), Size = new Size(95, 28),
            BackColor = Color.FromArgb(200, 200, 200), FlatStyle = FlatStyle.Flat
        };
        btnOtkazi.FlatAppearance.BorderSize = 0;
        btnOtkazi.Click += (s, e) => { frm.DialogResult = DialogResult.Cancel; frm.Close(); };

        grid.DoubleClick += (s, e) => { frm.DialogResult = DialogResult.OK; frm.Close(); };
        pnlBtn.Controls.AddRange(new Control[] { btnOK, btnOtkazi });
        frm.Controls.Add(grid);
        frm.Controls.Add(pnlBtn);

        // Both cancel and an empty grid (for example, no asset with Status 1) end here with the
        // default tuple.
        if (frm.ShowDialog() != DialogResult.OK || grid.SelectedRows.Count == 0)
            return default;

        // The grid is bound to a DataTable, so each bound item is a DataRowView, and its Row gives
        // the raw columns.
        var row = ((DataRowView)grid.SelectedRows[0].DataBoundItem).Row;
        return (
            Convert.ToInt32(row["ID"]),
            row["InvBroj"].ToString()!,
            row["Naziv"].ToString()!,
            Convert.ToDecimal(row["NabavnaVrijednost"]),
            Convert.ToDecimal(row["IspravkaVrijednosti"]),
            row["KontoNabavke"].ToString()!.Trim(),
            row["KontoIspravke"].ToString()!.Trim(),
            row["KontoAmortizacije"].ToString()!.Trim()
        );
    }

    /// <summary>
    /// Opens a filterable modal list of the accounts with ZaKontiranje=1 and writes the chosen code
    /// into target. The target is changed only when the user confirms a row, so cancelling or
    /// closing leaves the current text in place. Errors from the query or the dialog are shown in a
    /// message box rather than thrown to the calling button handler.
    /// </summary>
    private void OdaberiKonto(TextBox target, string opisKonta)
    {
        if (target == null)
        {
            MessageBox.Show("Target TextBox je NULL!", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        try
        {
            var dt = _db.IzvrsiUpit(
                "SELECT RTRIM(konto) AS konto, ISNULL(opis,'') AS opis FROM Konta WHERE ZaKontiranje=1 ORDER BY konto", null);
            // When no account can be posted to, the dialog is not shown at all and target stays
            // unchanged.
            if (dt == null || dt.Rows.Count == 0)
            { MessageBox.Show("Tabela Konta nije vratila podatke.", "Greška", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            var frm = new Form
            {
                Text = "Odabir konta - " + opisKonta, Size = new Size(820, 500),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, Font = new Font("Segoe UI", 9f)
            };

            var txtFilter = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Pretraži konto ili opis..." };
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // Binding through a DataView lets the text box narrow the rows with RowFilter without
            // querying again.
            var dv = new DataView(dt);
            grid.DataSource = dv;
            if (grid.Columns.Contains("konto")) grid.Columns["konto"].FillWeight = 25f;
            if (grid.Columns.Contains("opis"))  grid.Columns["opis"].FillWeight  = 75f;

            txtFilter.TextChanged += (s, e) =>
            {
                // Single quotes are doubled so that typed input stays a valid string literal
                // inside the RowFilter expression.
                var f = txtFilter.Text.Trim().Replace("'", "''");
                if (string.IsNullOrWhiteSpace(f)) { dv.RowFilter = ""; return; }
                // For example, typing 57 gives "konto LIKE '%57%' OR opis LIKE '%57%'", which
                // keeps every account whose code or description contains 57.
                dv.RowFilter = $"konto LIKE '%{f}%' OR opis LIKE '%{f}%'";
            };

            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Color.FromArgb(245, 247, 250) };
            var btnOK = new Button { Text = "Odaberi", Location = new Point(600, 7), Size = new Size(90, 28), BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOK.FlatAppearance.BorderSize = 0;
            var btnOtk = new Button { Text = "Odustani", Location = new Point(695, 7), Size = new Size(90, 28), BackColor = Color.FromArgb(200, 200, 200), ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            btnOtk.FlatAppearance.BorderSize = 0;

            btnOK.Click += (s, e) =>
            {
                // With no current row the click does nothing and the dialog stays open.
                if (grid.CurrentRow == null) return;
                // The konto column is read when it exists. Otherwise the first cell of the row is
                // used.
                object? val = grid.Columns.Contains("konto") ? grid.CurrentRow.Cells["konto"].Value
                           : grid.CurrentRow.Cells.Count > 0 ? grid.CurrentRow.Cells[0].Value : null;
                target.Text = val?.ToString()?.Trim() ?? "";
                frm.DialogResult = DialogResult.OK;
                frm.Close();
            };
            btnOtk.Click += (s, e) => { frm.DialogResult = DialogResult.Cancel; frm.Close(); };
            // A double-click goes through the OK button so it uses the same selection and
            // write-back logic.
            grid.DoubleClick += (s, e) => btnOK.PerformClick();

            pnlBtn.Controls.Add(btnOK);
            pnlBtn.Controls.Add(btnOtk);
            frm.Controls.Add(grid);
            frm.Controls.Add(pnlBtn);
            // The filter box is added last so that, with docking, it and the button panel take
            // their edges before the Fill grid takes the rest.
            frm.Controls.Add(txtFilter);
            // The dialog result is not checked, because the target was already written inside the
            // OK handler.
            frm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška u odabiru konta:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds the write-off tab. The picked asset's ID and accounts live in locals that are
    /// captured by both the picker button and the posting button. Posting is refused until an asset
    /// has been picked.
    /// </summary>
    private void KreirajTabRashod(TabPage tab)
    {
        var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };
        // y is the running vertical position, and each form row moves it down by a fixed step.
        int y = 10;

        new Label { Text = "Osnovno sredstvo:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        var txtOS = new TextBox { Location = new Point(200, y), Width = 260, ReadOnly = true, BackColor = Color.FromArgb(240,243,248) };
        var btnOSP = new Button { Text = "🔍 Odaberi OS...", Location = new Point(468, y-1), Size = new Size(130, 26), BackColor = Color.FromArgb(52,152,219), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnOSP.FlatAppearance.BorderSize = 0;
        pnl.Controls.AddRange(new Control[] { txtOS, btnOSP });
        y += 34;
        var pnlInfo = new Panel { Location = new Point(10, y), Size = new Size(600, 60), BackColor = Color.FromArgb(245,247,250), BorderStyle = BorderStyle.FixedSingle };
        var lblNab = new Label { Location = new Point(10,8),   AutoSize = true, Font = new Font("Segoe UI",9f) };
        var lblIsp = new Label { Location = new Point(220,8),  AutoSize = true, Font = new Font("Segoe UI",9f) };
        var lblSad = new Label { Location = new Point(430,8),  AutoSize = true, Font = new Font("Segoe UI",10f,FontStyle.Bold), ForeColor = Color.FromArgb(30,64,115) };
        var lblKon = new Label { Location = new Point(10,32),  AutoSize = true, Font = new Font("Segoe UI",8f), ForeColor = Color.Gray };
        pnlInfo.Controls.AddRange(new Control[] { lblNab, lblIsp, lblSad, lblKon });
        pnl.Controls.Add(pnlInfo);

        // selID 0 means no asset has been chosen yet. selKontoAmo is stored but not passed into
        // the posting below.
        int selID = 0; string selKontoNab = "", selKontoIsp = "", selKontoAmo = "";
        btnOSP.Click += (s, e) =>
        {
            var r = OdaberiSredstvo();
            // A cancelled picker leaves the previous selection and labels unchanged.
            if (r.idOS == 0) return;
            selID = r.idOS; selKontoNab = r.kNab; selKontoIsp = r.kIsp; selKontoAmo = r.kAmo;
            // The inventory number and name are joined with an em dash. The posting handler later
            // splits on that dash to recover the two parts.
            txtOS.Text = r.inv + "  —  " + r.naziv;
            lblNab.Text = $"Nabavna: {r.nab:N2} KM";
            lblIsp.Text = $"Ispravka: {r.isp:N2} KM";
            // For example, nabavna 10,000.00 and ispravka 7,500.00 show "Sadašnja: 2,500.00 KM".
            lblSad.Text = $"Sadašnja: {r.nab - r.isp:N2} KM";
            lblKon.Text = $"Konto nab: {r.kNab}   Konto isp: {r.kIsp}";
        };

        y += 72;
        new Label { Text = "Datum rashoda:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        var dtpRashod = new DateTimePicker { Location = new Point(200,y), Width = 130, Format = DateTimePickerFormat.Short };
        pnl.Controls.Add(dtpRashod);
        y += 32;

        new Label { Text = "Način rashoda:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        var cmbNacin = new ComboBox { Location = new Point(200,y), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        cmbNacin.Items.AddRange(new[] { "Otpis (fizičko uništenje)", "Likvidacija", "Donacija", "Krađa/šteta", "Zamjena" });
        cmbNacin.SelectedIndex = 0;
        pnl.Controls.Add(cmbNacin);
        y += 32;

        new Label { Text = "Konto rashoda OS:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        // The field starts filled with 570 and can be typed over or replaced with the account
        // picker.
        var txtKontoRashoda = new TextBox { Location = new Point(200,y), Width = 100, Text = "570" };
        pnl.Controls.Add(txtKontoRashoda);
        pnl.Controls.Add(new Label { Text = "(rashod po osnovu otpisa)", Location = new Point(308,y+3), AutoSize=true, ForeColor = Color.Gray, Font = new Font("Segoe UI",8f) });
        var btnPickRashod = new Button { Text="...", Location=new Point(305, y-1), Size=new Size(30,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickRashod.Click += (s,e) => OdaberiKonto(txtKontoRashoda, "Konto rashoda");
        pnl.Controls.Add(btnPickRashod);
        y += 32;

        new Label { Text = "Broj dokumenta:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        var txtBrojRashoda = new TextBox { Location = new Point(200,y), Width = 160 };
        pnl.Controls.Add(txtBrojRashoda);
        y += 32;

        new Label { Text = "Napomena:", Location = new Point(10, y+3), AutoSize = true }.Also(l => pnl.Controls.Add(l));
        var txtNap = new TextBox { Location = new Point(200,y), Width = 260, Height = 50, Multiline = true };
        pnl.Controls.Add(txtNap);
        y += 64;

        var lblRezRash = new Label { Location = new Point(10,y+4), AutoSize = true, Font = new Font("Segoe UI",9f,FontStyle.Bold) };
        pnl.Controls.Add(lblRezRash);
        var btnRash = new Button
        {
            Text = "🗑️  Proknjizi rashod u GK", Location = new Point(10,y+26), Size = new Size(220,34),
            BackColor = Color.FromArgb(231,76,60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI",9f,FontStyle.Bold)
        };
        btnRash.FlatAppearance.BorderSize = 0;
        pnl.Controls.Add(btnRash);

        // The checks run in order: an asset must be selected, the expense account must be
        // non-empty, and the user must confirm. Only then is the database touched, and any
        // exception in posting is reported in a message box.
        btnRash.Click += (s, e) =>
        {
            if (selID == 0) { MessageBox.Show("Odaberite osnovno sredstvo!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(txtKontoRashoda.Text)) { MessageBox.Show("Unesite konto rashoda!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (MessageBox.Show("Proknjižiti RASHOD/OTPIS?\n\nSredstvo se mijenja u status 'Rashodovano' i kreira se nalog u GK.",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The acquisition and write-down values are read again from the database by ID
                // here, rather than taken from the picker. If the row is missing, Rows[0] throws
                // and the catch below reports it.
                var dtOs = _db.IzvrsiUpit("SELECT NabavnaVrijednost, IspravkaVrijednosti FROM OsnovnaSredstva WHERE ID=@id",
                    new SqlParameter("@id", selID));
                decimal nabavna  = Convert.ToDecimal(dtOs.Rows[0]["NabavnaVrijednost"]);
                decimal ispravka = Convert.ToDecimal(dtOs.Rows[0]["IspravkaVrijednosti"]);

                // For example, Likvidacija with note "staro" becomes "Likvidacija: staro". An
                // empty note leaves only the method's text.
                string napomena = cmbNacin.Text + (txtNap.Text.Trim().Length > 0 ? ": " + txtNap.Text.Trim() : "");
                // The write-off passes 2 and a sale price of 0, with the book value nabavna -
                // ispravka. The general-ledger posting is passed as a callback that receives the
                // new rashod ID. It debits or credits using the asset's acquisition and write-down
                // accounts and the expense account, and it uses empty revenue and buyer accounts.
                // The text before the dash is sent as the inventory number, and the text after it
                // as the name.
                int brnal = _dal.KnjiziRashod(selID, dtpRashod.Value, 2, 0, nabavna - ispravka, napomena, txtBrojRashoda.Text.Trim(),
                    rashodID => _gk.KnjiziRashodUGK(rashodID, dtpRashod.Value,
                    selKontoNab,
                    selKontoIsp,
                    txtKontoRashoda.Text.Trim(), "", "",
                    nabavna, ispravka, 0,
                    txtOS.Text.Split('—')[0].Trim(),
                    txtOS.Text.Contains("—") ? txtOS.Text.Split('—')[1].Trim() : txtOS.Text));

                // Status 3 is what the review tab shows as Rashodovano. This update runs after the
                // DAL call returns.
                _db.IzvrsiNaredbu("UPDATE OsnovnaSredstva SET Status=3 WHERE ID=@id",
                    new SqlParameter("@id", selID));

                lblRezRash.Text = $"✅ Rashod proknjižen! BRNAL={brnal}";
                lblRezRash.ForeColor = Color.DarkGreen;
                MessageBox.Show($"✅ Rashod OS proknjižen!\nBRNAL: {brnal}\nStatus OS promijenjen na: Rashodovano", "Uspjeh", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Greška:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };

        tab.Controls.Add(pnl);
    }

    /// <summary>
    /// Builds the sale tab. It captures the picked asset's values, the buyer, the invoice data and
    /// four accounts. It posts the sale through the same DAL and ledger path as a write-off, then
    /// adjusts the buyer's debit row, adds a VAT credit row, marks the asset sold and reports
    /// whether the entry balances.
    /// </summary>
    private void KreirajTabProdaja(TabPage tab)
    {
        var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15) };
        int y = 10;
        var pnlInfo = new Panel { Location=new Point(10,y), Size=new Size(750,48), BackColor=Color.FromArgb(232,245,255), BorderStyle=BorderStyle.FixedSingle };
        new Label { Text=
            "ℹ️  Prodaja OS — kreira izlaznu fakturu i nalog u GK (TIPNAL=RAS).\n" +
            "    Kupac: TipAnalitike='K', analitika=šifra kupca. ZBIRNO (cijena+PDV) na jednom redu.",
            Location=new Point(8,5), AutoSize=true, Font=new Font("Segoe UI",8.5f), ForeColor=Color.FromArgb(30,64,115) }.Also(l => pnlInfo.Controls.Add(l)); pnl.Controls.Add(pnlInfo);
        y += 58;

        new Label { Text="Osnovno sredstvo:", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var txtOSP    = new TextBox  { Location=new Point(215,y), Width=240, ReadOnly=true, BackColor=Color.FromArgb(240,243,248) };
        var btnOSP    = new Button   { Text="🔍 Odaberi OS...", Location=new Point(463,y-1), Size=new Size(130,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnOSP.FlatAppearance.BorderSize = 0;
        pnl.Controls.AddRange(new Control[] { txtOSP, btnOSP });

        var pnlVrP = new Panel { Location=new Point(10,y+34), Size=new Size(640,38), BackColor=Color.FromArgb(245,247,250), BorderStyle=BorderStyle.FixedSingle };
        var lblVrP = new Label { Location=new Point(8,10), AutoSize=true, ForeColor=Color.FromArgb(30,64,115), Font=new Font("Segoe UI",8.5f) };
        pnlVrP.Controls.Add(lblVrP); pnl.Controls.Add(pnlVrP);
        // Unlike the write-off tab, the sale tab keeps the acquisition and write-down values from
        // the picker and uses them when posting and when opening the invoice form.
        int selIDP=0; string sKontoNabP="", sKontoIspP="", sInvBrojP="", sNazivP="";
        decimal sNabavnaP=0, sIspravkaP=0;
        btnOSP.Click += (s,e) => { var r=OdaberiSredstvo(); if(r.idOS==0) return;
            selIDP=r.idOS; sKontoNabP=r.kNab; sKontoIspP=r.kIsp;
            sInvBrojP=r.inv; sNazivP=r.naziv; sNabavnaP=r.nab; sIspravkaP=r.isp;
            txtOSP.Text=r.inv+"  —  "+r.naziv;
            lblVrP.Text=$"Nabavna: {r.nab:N2} KM   Ispravka: {r.isp:N2} KM   Sadašnja: {r.nab-r.isp:N2} KM   K-Nab: {r.kNab}   K-Isp: {r.kIsp}"; };
        y += 84;

        new Label { Text="Kupac:", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var txtKupacSifra = new TextBox { Location=new Point(215,y), Width=80,  ReadOnly=true, BackColor=Color.FromArgb(240,243,248) };
        var txtKupacNaziv = new TextBox { Location=new Point(303,y), Width=300, ReadOnly=true, BackColor=Color.FromArgb(240,243,248) };
        // The buyer-account box is created here, without a position, because the buyer picker
        // lambda below writes into it. It is placed later on the account row.
        var txtKKupca     = new TextBox { Width=90 };
        var btnKupac = new Button { Text="🔍 ...", Location=new Point(611,y-1), Size=new Size(60,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnKupac.FlatAppearance.BorderSize=0;
        // After a buyer is picked, the code and name are filled in. The buyer's KontoKupca is
        // copied into the account box only when it is non-blank. A failed account lookup is
        // ignored, so the chosen buyer is kept either way.
        btnKupac.Click += (s,e) => { try { var f=new OdaberiDobavljacaForm(); if(f.ShowDialog(this)==DialogResult.OK) { txtKupacSifra.Text=f.OdabranaSifra; txtKupacNaziv.Text=f.OdabranNaziv; try { var k=_kom.DobaviDobavljacaPoSifri(f.OdabranaSifra); if(k!=null) { if(!string.IsNullOrWhiteSpace(k["KontoKupca"]?.ToString())) txtKKupca.Text=k["KontoKupca"].ToString()!.Trim(); } } catch { } } } catch (Exception ex) { MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); } };
        pnl.Controls.AddRange(new Control[] { txtKupacSifra, txtKupacNaziv, btnKupac });
        y += 32;

        new Label { Text="Datum fakture:", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var dtpFaktura = new DateTimePicker { Location=new Point(215,y), Width=130, Format=DateTimePickerFormat.Short };
        pnl.Controls.Add(dtpFaktura);
        new Label { Text="Broj fakture:", Location=new Point(370,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var txtBrFakture  = new TextBox { Location=new Point(460,y), Width=160 };
        pnl.Controls.Add(txtBrFakture);
        y += 32;

        new Label { Text="Prodajna cijena (bez PDV):", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        // The price allows up to 99,999,999 with two decimals, and the VAT rate is a whole percent
        // from 0 to 100, starting at 17.
        var numProdajnaCijena = new NumericUpDown { Location=new Point(215,y), Width=130, DecimalPlaces=2, Maximum=99999999 };
        pnl.Controls.Add(numProdajnaCijena);
        new Label { Text="PDV %:", Location=new Point(370,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var numPDVStopa    = new NumericUpDown { Location=new Point(420,y), Width=70, DecimalPlaces=0, Value=17, Maximum=100 };
        pnl.Controls.Add(numPDVStopa);
        var lblUkFaktura   = new Label { Location=new Point(500,y+3), AutoSize=true, Font=new Font("Segoe UI",9f,FontStyle.Bold), ForeColor=Color.DarkGreen };
        // Gross total = price × (1 + rate/100). For example, 1,000.00 at 17 gives 1,170.00. The
        // label is updated only when one of the two values changes.
        void IzracunajUkupnu() { decimal pv=numProdajnaCijena.Value*(1+numPDVStopa.Value/100); lblUkFaktura.Text=$"Ukupno s PDV: {pv:N2} KM"; }
        numProdajnaCijena.ValueChanged += (s,e) => IzracunajUkupnu();
        numPDVStopa.ValueChanged       += (s,e) => IzracunajUkupnu();
        pnl.Controls.Add(lblUkFaktura);
        y += 32;

        new Label { Text="Konto rashoda OS:", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var txtKRashodP = new TextBox { Location=new Point(215,y), Width=70, Text="570" };
        pnl.Controls.Add(txtKRashodP);
        var btnPickRP = new Button { Text="...", Location=new Point(290,y-1), Size=new Size(30,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickRP.FlatAppearance.BorderSize=0;
        btnPickRP.Click += (s,e) => OdaberiKonto(txtKRashodP, "Konto rashoda");
        pnl.Controls.Add(btnPickRP);

        new Label { Text="Konto prihoda:", Location=new Point(330,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        var txtKPrihoda = new TextBox { Location=new Point(420,y), Width=70, Text="670" };
        pnl.Controls.Add(txtKPrihoda);
        var btnPickPR = new Button { Text="...", Location=new Point(495,y-1), Size=new Size(30,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickPR.FlatAppearance.BorderSize=0;
        btnPickPR.Click += (s,e) => OdaberiKonto(txtKPrihoda, "Konto prihoda");
        pnl.Controls.Add(btnPickPR);

        new Label { Text="Konto kupca:", Location=new Point(535,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        txtKKupca.Location = new Point(620,y); txtKKupca.Width=70;
        pnl.Controls.Add(txtKKupca);
        var btnPickKK = new Button { Text="...", Location=new Point(695,y-1), Size=new Size(30,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickKK.FlatAppearance.BorderSize=0;
        btnPickKK.Click += (s,e) => OdaberiKonto(txtKKupca, "Konto kupca");
        pnl.Controls.Add(btnPickKK);
        var btnPickKKDef = new Button { Text="↑", Location=new Point(698,y-1), Size=new Size(28,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickKKDef.FlatAppearance.BorderSize=0;
        // The order of sources is the client's KontoKupca, then its KontoDobavljaca, then the
        // global KontoKupaca. If none is found, or any lookup throws, the box keeps its current
        // text.
        btnPickKKDef.Click += (s,e) => {
            try {
                // Prvo pokusaj iz selektovanog komitenta
                if (!string.IsNullOrEmpty(txtKupacSifra.Text)) {
                    var k=_kom.DobaviDobavljacaPoSifri(txtKupacSifra.Text.Trim());
                    if (k!=null) { string? p=k["KontoKupca"]?.ToString()?.Trim(); if (string.IsNullOrEmpty(p)) p=k["KontoDobavljaca"]?.ToString()?.Trim(); if(!string.IsNullOrEmpty(p)) { txtKKupca.Text=p; return; } }
                }
                // Fallback: globalni KontoKupaca iz Obrotia-a
                var pod=_db.DobaviObrotiaPodatke();
                if(!string.IsNullOrWhiteSpace(pod.KontoKupaca)) txtKKupca.Text=pod.KontoKupaca.Trim();
            } catch { }
        };
        pnl.Controls.AddRange(new Control[] { txtKRashodP, txtKPrihoda, txtKKupca, btnPickKKDef });
        y += 32;

        new Label { Text="Konto PDV izlaznog:", Location=new Point(10,y+3), AutoSize=true }.Also(l => pnl.Controls.Add(l));
        // The field starts filled with 470 and is used only when the VAT amount is above zero.
        var txtKPDV = new TextBox { Location=new Point(215,y), Width=70, Text="470" };
        pnl.Controls.Add(txtKPDV);
        var btnPickPDV = new Button { Text="...", Location=new Point(290,y-1), Size=new Size(30,26), BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btnPickPDV.FlatAppearance.BorderSize=0;
        btnPickPDV.Click += (s,e) => OdaberiKonto(txtKPDV, "Konto PDV izlaznog");
        pnl.Controls.Add(btnPickPDV);
        pnl.Controls.Add(new Label { Text="(standardno 470 — izlazni PDV)", Location=new Point(330,y+3), AutoSize=true, ForeColor=Color.Gray, Font=new Font("Segoe UI",8f) });
        y += 42;

        var lblRezProd = new Label { Location=new Point(10,y), AutoSize=true, Font=new Font("Segoe UI",9f,FontStyle.Bold) };
        pnl.Controls.Add(lblRezProd);

        var btnProdaj = new Button { Text="💰  Proknjizi prodaju u GK", Location=new Point(10,y+24), Size=new Size(225,34), BackColor=Color.FromArgb(39,130,70), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9f,FontStyle.Bold) };
        btnProdaj.FlatAppearance.BorderSize=0;
        pnl.Controls.Add(btnProdaj);

        var btnIzl = new Button { Text="🖨️  Izlazni račun", Location=new Point(243,y+24), Size=new Size(155,34), BackColor=Color.FromArgb(30,64,115), ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9f,FontStyle.Bold) };
        btnIzl.FlatAppearance.BorderSize=0;
        // The invoice form gets whatever the fields hold at the moment of the click. It needs
        // neither a picked asset nor a posting, so with nothing picked the inventory number and
        // name are empty and the values are 0.
        btnIzl.Click += (s,e) => new IzlazniRacunForm { InvBroj=sInvBrojP, NazivOS=sNazivP, NabavnaVr=sNabavnaP, IspravkaVr=sIspravkaP, ProdajnaCijena=numProdajnaCijena.Value, PDVStopa=numPDVStopa.Value, KupacSifra=txtKupacSifra.Text.Trim(), KupacNaziv=txtKupacNaziv.Text.Trim(), BrojFakture=txtBrFakture.Text.Trim(), DatumFakture=dtpFaktura.Value }.ShowDialog(this);
        pnl.Controls.Add(btnIzl);

        // The checks are an asset, a price above zero and a buyer account. The VAT account is
        // checked against the chart of accounts only when VAT is due, so a 0% rate skips that
        // check.
        btnProdaj.Click += (s,e) =>
        {
            if (selIDP==0) { MessageBox.Show("Odaberite OS!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            if (numProdajnaCijena.Value<=0) { MessageBox.Show("Unesite prodajnu cijenu!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(txtKKupca.Text)) { MessageBox.Show("Unesite konto kupca!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }

            decimal cijena    = numProdajnaCijena.Value;
            // VAT is rounded to cents before the gross total is formed. For example, 333.33 at 17%
            // gives 56.6661, which rounds to 56.67, so ukupnoFak is 390.00.
            decimal pdvIznos  = Math.Round(cijena*numPDVStopa.Value/100m,2);
            decimal ukupnoFak = cijena+pdvIznos;
            string kSifra = txtKupacSifra.Text.Trim();
            if (pdvIznos>0 && !_gk.KontoPostoji(txtKPDV.Text.Trim())) { MessageBox.Show($"Konto PDV izlaznog '{txtKPDV.Text.Trim()}' ne postoji u kontnom planu!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }

            if (MessageBox.Show(
                $"Proknjižiti PRODAJU?\n\n" +
                $"Sredstvo: {txtOSP.Text}\n" +
                $"Kupac: {txtKupacNaziv.Text} (šifra: {kSifra})\n" +
                $"Faktura: {txtBrFakture.Text}   Datum: {dtpFaktura.Value:dd.MM.yyyy}\n\n" +
                $"Knjiženje:\n" +
                $"  D: Kupac ({txtKKupca.Text}) = {ukupnoFak:N2} KM ZBIRNO (TipAnal='K', anal={kSifra})\n" +
                $"  P: Prihod ({txtKPrihoda.Text}) = {cijena:N2} KM\n" +
                (pdvIznos>0?$"  P: PDV izlazni ({txtKPDV.Text}) = {pdvIznos:N2} KM\n":"") +
                $"  + rashod OS stavke",
                "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                decimal nabavna   = sNabavnaP;
                decimal ispravka  = sIspravkaP;

                // The sale passes 1, the net price, the book value, the buyer name as the note and
                // the invoice number. The ledger callback gets the expense, revenue and buyer
                // accounts plus the buyer code. The callback posts the net price only, and the VAT
                // and gross amounts are applied by the statements that follow.
                int brnal = _dal.KnjiziRashod(selIDP, dtpFaktura.Value, 1, cijena, nabavna - ispravka, txtKupacNaziv.Text.Trim(), txtBrFakture.Text.Trim(),
                    rashodID => _gk.KnjiziRashodUGK(rashodID, dtpFaktura.Value, sKontoNabP, sKontoIspP, txtKRashodP.Text.Trim(), txtKPrihoda.Text.Trim(), txtKKupca.Text.Trim(), nabavna, ispravka, cijena, sInvBrojP, sNazivP, txtKupacSifra.Text.Trim()));

                // Postavi TipAnalitike='K' i analitika=šifra kupca za D kupac stavku
                if (!string.IsNullOrWhiteSpace(kSifra))
                {
                    // Every debit row on the buyer account in this entry gets the gross amount
                    // with VAT, is tagged with analytics type 'K' and gets the buyer code.
                    // Comparing with RTRIM(konto) matches codes stored with padding.
                    _db.IzvrsiNaredbu(
                        "UPDATE GlavnaKnjiga SET TipAnalitike='K', analitika=@ana, duguje=@dug WHERE brnal=@b AND RTRIM(konto)=@k AND duguje > 0",
                        new SqlParameter("@ana", kSifra.Trim()),
                        new SqlParameter("@dug", ukupnoFak),
                        new SqlParameter("@b",   brnal),
                        new SqlParameter("@k",   txtKKupca.Text.Trim()));
                }
                else
                {
                    // With no buyer code, only the debit amount is raised to the gross total, and
                    // the analytics fields are left as the callback wrote them.
                    _db.IzvrsiNaredbu(
                        "UPDATE GlavnaKnjiga SET duguje=@dug WHERE brnal=@b AND RTRIM(konto)=@k AND duguje > 0",
                        new SqlParameter("@dug", ukupnoFak),
                        new SqlParameter("@b",   brnal),
                        new SqlParameter("@k",   txtKKupca.Text.Trim()));
                }

                // PDV stavka: P: Izlazni PDV
                if (pdvIznos>0 && !string.IsNullOrWhiteSpace(txtKPDV.Text.Trim()) && _gk.KontoPostoji(txtKPDV.Text.Trim()))
                {
                    // The VAT credit row is inserted inside a transaction with fixed row number
                    // 97. Its account is padded to 9 characters to match how codes are stored, and
                    // its currency date is the invoice date. The account's existence is checked
                    // again just before the insert.
                    _db.IzvrsiUTransakciji((conn,tr) => { using var c=new SqlCommand(
                        "INSERT INTO GlavnaKnjiga (brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs,PLaceno,Placeno_Dio,Placeno_NE,Uplaceno) VALUES (@b,97,@d,@k,'-',0,0,@p,@bd,'PDV izlazni',@d,'KM',0,0,0,0)",conn,tr);
                        c.Parameters.AddWithValue("@b",brnal);c.Parameters.AddWithValue("@d",dtpFaktura.Value);
                        c.Parameters.AddWithValue("@k",txtKPDV.Text.Trim().PadRight(9));c.Parameters.AddWithValue("@p",pdvIznos);
                        c.Parameters.AddWithValue("@bd",txtBrFakture.Text.Trim());
                        c.ExecuteNonQuery(); });
                }

                // Promijeni status na 2 = Prodano
                _db.IzvrsiNaredbu("UPDATE OsnovnaSredstva SET Status=2 WHERE ID=@id", new SqlParameter("@id",selIDP));

                // ProvjeriBilans returns the entry's debit total, its credit total and a balance
                // flag. When the flag is false, the absolute difference is shown, for example 3.50
                // when D is 1,173.50 and P is 1,170.00.
                var (ukD,ukP,balOK) = _gk.ProvjeriBilans(brnal);
                lblRezProd.Text=$"✅ Prodaja proknjižena! BRNAL={brnal}  {(balOK?"Bilans OK":$"⚠️ razlika {Math.Abs(ukD-ukP):N2}")}";
                lblRezProd.ForeColor=Color.DarkGreen;
                MessageBox.Show($"✅ Prodaja OS proknjižena!\n\nBRNAL: {brnal}\n\n" +
                    $"D: Kupac ({txtKKupca.Text.Trim()}, šifra:{kSifra}) = {ukupnoFak:N2} KM ZBIRNO (TipAnal=K)\n" +
                    $"P: Prihod ({txtKPrihoda.Text.Trim()}) = {cijena:N2} KM\n" +
                    (pdvIznos>0?$"P: PDV ({txtKPDV.Text.Trim()}) = {pdvIznos:N2} KM\n":"") +
                    $"\nStatus OS promijenjen na: Prodano\n" +
                    $"Bilans: {(balOK?"✅ OK":"⚠️ D-P="+Math.Abs(ukD-ukP).ToString("N2"))}",
                    "Uspjeh", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Greška:\n"+ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        };
        tab.Controls.Add(pnl);
    }

    /// <summary>
    /// Builds a read-only grid of assets with status 2, 3 or 4, with their values and group. The
    /// grid reloads only when the tab is built and on the refresh button, and the posting handlers
    /// do not trigger a reload.
    /// </summary>
    private void KreirajTabPregled(TabPage tab)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            RowHeadersVisible = false, ColumnHeadersHeight = 30, RowTemplate = { Height = 25 }
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(30,64,115), ForeColor = Color.White, Font = new Font("Segoe UI",9f,FontStyle.Bold)
        };
        grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248,250,255) };
        grid.DataError += (s, e) => e.Cancel = true;

        var pnlT = new Panel { Dock=DockStyle.Top, Height=42, BackColor=Color.FromArgb(245,247,250) };
        var btn  = new Button { Text="🔄  Osvježi", Location=new Point(10,8), Size=new Size(100,26), BackColor=Color.FromArgb(30,64,115), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        btn.FlatAppearance.BorderSize=0;
        pnlT.Controls.Add(btn);

        Action ucitaj = () =>
        {
            try
            {
                // The LEFT JOIN keeps assets without a group and shows an empty Grupa for them.
                // Any status outside the CASE branches would show as '?', though the WHERE clause
                // admits only 2, 3 and 4.
                grid.DataSource = _db.IzvrsiUpit(@"
                      SELECT
                          os.InvBroj, os.Naziv,
                          CASE os.Status WHEN 2 THEN 'Prodano' WHEN 3 THEN 'Rashodovano' WHEN 4 THEN 'Otpisano' ELSE '?' END AS Status,
                          os.NabavnaVrijednost, os.IspravkaVrijednosti,
                          os.NabavnaVrijednost - os.IspravkaVrijednosti AS SadVrijednost,
                          ISNULL(g.Naziv,'') AS Grupa
                      FROM OsnovnaSredstva os
                      LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                      WHERE os.Status IN (2, 3, 4)
                      ORDER BY os.InvBroj", null);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message,"Greška",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        };
        btn.Click += (s, e) => ucitaj();
        ucitaj();

        // The Fill grid is added before the top-docked button panel so the panel claims the top
        // strip first.
        tab.Controls.Add(grid);
        tab.Controls.Add(pnlT);
    }
}
