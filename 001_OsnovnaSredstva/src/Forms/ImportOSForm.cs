/*
 * Reads a spreadsheet of fixed assets through OLE DB and previews it. It then inserts the rows
 * into the OsnovnaSredstva table, either only those whose inventory number is not yet present, or
 * after deleting everything earlier tagged as imported. Analysis runs ParsirajXLS, which finds the
 * header columns, tracks the current location from location rows and turns each data row into an
 * OSImportRed through ParsirajRed. The result is kept in _redovi, which the preview grid, both
 * import buttons and the SQL generator all read. Every inserted row carries
 * KorisnikUnosa='IMPORT', which is how reimport, the generated script and the post-script count
 * find earlier imports. A second path saves _redovi as a T-SQL script, or runs such a script block
 * by block.
 */
using System.Data;
using OsnovnaSredstva.Database;
using System.Data.SqlClient;

namespace OsnovnaSredstva.Forms;

public class ImportOSForm : Form {
    private TextBox txtFajl;
    private DataGridView _gridPregled, _gridLog;
    private Button btnBrowse, btnAnaliziraj, btnImportuj, _btnReimportuj;
    private Label lblStatus;
    private ProgressBar pb;
    private TabControl _tabs;
    private Panel pnlStatus;
    /// <summary>
    /// Shared database access object; every query and command in this form goes through its
    /// IzvrsiUpit and IzvrsiNaredbu.
    /// </summary>
    private readonly DatabaseManager _db = DatabaseManager.Instance;
    /// <summary>
    /// Parsed rows from the last analysis. The list starts empty, so import, reimport and script
    /// generation all return early until Analiziraj has run; each successful analysis replaces the
    /// whole list.
    /// </summary>
    private List<OSImportRed> _redovi = new();

    public ImportOSForm() {
        InicijalizirajFormu();
        OsnovnaSredstva.Helpers.HelpService.Attach(this, "import-prenos.html");
    }

    private void InicijalizirajFormu() {
        Text = "📥  Import OS iz XLS fajla";
        Size = new System.Drawing.Size(1150, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = new System.Drawing.Font("Segoe UI", 9F);

        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = System.Drawing.Color.FromArgb(30, 64, 115) };
        new Label {
            Text = "  📥  Import OS iz Excel fajla (format: po lokacijama)",
            ForeColor = System.Drawing.Color.White, Dock = DockStyle.Fill,
            Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }.Also(l => pnlTop.Controls.Add(l));

        // Fajl panel
        var pnlFajl = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = System.Drawing.Color.FromArgb(245, 247, 250), Padding = new Padding(10) };
        pnlFajl.Controls.Add(new Label { Text = "XLS fajl:", Location = new System.Drawing.Point(10, 17), AutoSize = true });
        txtFajl = new TextBox { Location = new System.Drawing.Point(70, 14), Width = 680, ReadOnly = true, BackColor = System.Drawing.Color.White };
        pnlFajl.Controls.Add(txtFajl);

        // The click handler below uses btnAnaliziraj, which is assigned a few lines later; this
        // works because the lambda only runs on a click, after the form is built.
        btnBrowse = Btn("📂  Odaberi XLS", 758, 12, 140, System.Drawing.Color.FromArgb(52, 152, 219));
        btnBrowse.Click += (s, e) => {
            var dlg = new OpenFileDialog { Filter = "Excel|*.xls;*.xlsx|Svi|*.*" };
            // Choosing a file starts analysis at once through PerformClick, so the user does not
            // have to press Analiziraj separately.
            if (dlg.ShowDialog() == DialogResult.OK) { txtFajl.Text = dlg.FileName; btnAnaliziraj.PerformClick(); }
        };
        pnlFajl.Controls.Add(btnBrowse);

        btnAnaliziraj = Btn("🔍  Analiziraj", 905, 12, 120, System.Drawing.Color.FromArgb(243, 156, 18));
        btnAnaliziraj.Click += BtnAnaliziraj_Click;
        pnlFajl.Controls.Add(btnAnaliziraj);

        // SQL dugmad — samo jedan red ispod
        var btnSQL = Btn("📄  Uvezi SQL skriptom", 10, 44, 185, System.Drawing.Color.FromArgb(100, 100, 100));
        btnSQL.Click += BtnSQL_Click;
        pnlFajl.Controls.Add(btnSQL);

        var btnGenSQL = Btn("💾  Sačuvaj kao SQL", 203, 44, 155, System.Drawing.Color.FromArgb(52, 152, 219));
        btnGenSQL.Click += (s, e) => GenerirajSQL();
        pnlFajl.Controls.Add(btnGenSQL);

        new Label {
            Text = "↑ napravi SQL iz XLS za buduće importe",
            Location = new System.Drawing.Point(366, 50), AutoSize = true,
            ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font("Segoe UI", 8F)
        }.Also(l => pnlFajl.Controls.Add(l));

        // Status
        pnlStatus = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = System.Drawing.Color.FromArgb(240, 243, 248), Padding = new Padding(10, 8, 10, 0) };
        lblStatus = new Label { AutoSize = false, Dock = DockStyle.Left, Width = 750,
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.Gray, Text = "Odaberite XLS fajl..." };
        pb = new ProgressBar { Dock = DockStyle.Right, Width = 300, Height = 22 };
        pnlStatus.Controls.Add(lblStatus); pnlStatus.Controls.Add(pb);

        // Akcijski panel
        var pnlAkcije = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = System.Drawing.Color.FromArgb(245, 247, 250), Padding = new Padding(10, 8, 0, 0) };
        // Both import buttons stay disabled until an analysis produces rows; DoImport disables
        // them again while it runs.
        btnImportuj = Btn("📥  Importuj (samo novi)", 10, 8, 195, System.Drawing.Color.FromArgb(39, 174, 96));
        btnImportuj.Enabled = false; btnImportuj.Click += BtnImportuj_Click;
        _btnReimportuj = Btn("🔄  Ponovo uvezi sve", 213, 8, 175, System.Drawing.Color.FromArgb(192, 57, 43));
        _btnReimportuj.Enabled = false; _btnReimportuj.Click += BtnReimportuj_Click;
        var btnZatvori = Btn("✖  Zatvori", 396, 8, 100, System.Drawing.Color.FromArgb(150, 150, 150));
        btnZatvori.Click += (s, e) => Close();
        pnlAkcije.Controls.AddRange(new Control[] { btnImportuj, _btnReimportuj, btnZatvori });

        _tabs = new TabControl { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI", 9F) };
        var tabP = new TabPage("📋  Pregled"); var tabL = new TabPage("📜  Log");
        _gridPregled = KreirajGrid(); _gridLog = KreirajGrid();
        tabP.Controls.Add(_gridPregled); tabL.Controls.Add(_gridLog);
        _tabs.TabPages.AddRange(new[] { tabP, tabL });

        // WinForms docks controls from the last added to the first, so pnlTop is placed topmost,
        // then pnlFajl and pnlStatus, pnlAkcije goes to the bottom, and the Fill tab control takes
        // what is left.
        Controls.Add(_tabs);
        Controls.Add(pnlAkcije);
        Controls.Add(pnlStatus);
        Controls.Add(pnlFajl);
        Controls.Add(pnlTop);
    }

    /// <summary>
    /// Validates the chosen path, parses it into _redovi, fills the preview and counts which
    /// inventory numbers already exist before enabling the import buttons.
    /// </summary>
    private void BtnAnaliziraj_Click(object? sender, EventArgs e) {
        if (string.IsNullOrEmpty(txtFajl.Text) || !File.Exists(txtFajl.Text)) {
            MessageBox.Show("Odaberite XLS fajl!", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // DoEvents lets the label repaint before the blocking spreadsheet read and the per-row
        // database checks.
        lblStatus.Text = "Analiziranje..."; Application.DoEvents();
        try {
            // ParsirajXLS throws when it finds no rows, so that case and any OLE DB failure end up
            // in the catch below.
            _redovi = ParsirajXLS(txtFajl.Text);
            PopuniGridPregled();
            // Runs one database query per parsed row, so analysis time grows with the file size.
            int vecPostoji = BrojVecPostoji();

            // Provjeri da li OleDB pročitao cijeli fajl
            // Ukupno fajl ima 1500+ redova
            // Ako imamo manje od 200 → OleDB se zaustavio

            if (_redovi.Count == 0) {
                // OleDB se zaustavio — prekidaj sa instrukcijama
                lblStatus.Text = $"⚠️ OleDB pročitao samo {_redovi.Count} redova — koristite SQL skriptu!";
                lblStatus.ForeColor = System.Drawing.Color.FromArgb(160, 80, 0);
                pnlStatus.BackColor = System.Drawing.Color.FromArgb(255, 243, 220);
                btnImportuj.Enabled = false;
                if (_btnReimportuj != null) { _btnReimportuj.Enabled = false; }

                MessageBox.Show(
                    $"OleDB je pročitao samo {_redovi.Count} redova od mogućih 1500+.\n\n" +
                    $"Ovo je poznati problem s .xls formatom i Windows OleDB drajverom.\n\n" +
                    $"✅ Rješenje: koristite dugme '📄 Uvezi SQL skriptom'\n" +
                    $"   Fajl: reimport_osnovna_sredstva.sql",
                    "OleDB ograničenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Example: 1200 parsed rows with 300 inventory numbers already in the table shows
            // "Novi: 900 | Već u bazi: 300".
            lblStatus.Text = $"✅ Analizirano: {_redovi.Count} | Novi: {_redovi.Count - vecPostoji} | Već u bazi: {vecPostoji}";
            lblStatus.ForeColor = System.Drawing.Color.FromArgb(39, 130, 70);
            btnImportuj.Enabled = _redovi.Count > 0;
            if (_btnReimportuj != null) { _btnReimportuj.Enabled = _redovi.Count > 0; }
        } catch (Exception ex) {
            lblStatus.Text = "❌ " + ex.Message; lblStatus.ForeColor = System.Drawing.Color.Red;
            MessageBox.Show(ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs a user-chosen SQL script, such as one saved by GenerirajSQL, and then reports how many
    /// rows are tagged as imported.
    /// </summary>
    private void BtnSQL_Click(object? sender, EventArgs e) {
        var dlg = new OpenFileDialog {
            Filter = "SQL fajl|*.sql|Svi fajlovi|*.*",
            Title = "Odaberite reimport_osnovna_sredstva.sql"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;

        if (MessageBox.Show("Pokrenuti SQL skriptu?\n\nSkripta briše ranije uvezena i uvozi sva sredstva.",
            "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try {
            lblStatus.Text = "⏳ Izvršavanje SQL skripte...";
            Application.DoEvents();

            // Read as UTF-8, the same encoding GenerirajSQL writes.
            string sql = File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8);

            // Izvrši SQL skriptu — podijeli na GO blokove
            var blokovi = System.Text.RegularExpressions.Regex.Split(
                sql, @"^\s*GO\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            // The regex splits on lines that contain only GO, matched per line because of
            // Multiline and case-sensitively; a script without GO lines, like the generated one,
            // is sent as a single block.
            foreach (var blok in blokovi) {
                string trimmed = blok.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // An exception in a block is discarded and the next block still runs; the count
                // below is the only outcome shown.
                try { _db.IzvrsiNaredbu(trimmed); } catch { }
            }

            // Counts rows tagged IMPORT, which covers both what the script deletes and what it
            // inserts.
            var br = Convert.ToInt32(_db.IzvrsiUpit(
                "SELECT COUNT(*) AS Br FROM OsnovnaSredstva WHERE KorisnikUnosa='IMPORT'").Rows[0]["Br"]);

            lblStatus.Text = $"✅ SQL skripta izvršena! Uvezeno: {br} sredstava";
            lblStatus.ForeColor = System.Drawing.Color.FromArgb(39, 130, 70);
            pnlStatus.BackColor = System.Drawing.Color.FromArgb(215, 255, 215);

            MessageBox.Show($"✅ Gotovo! Uvezeno: {br} sredstava.",
                "Uspjeh", MessageBoxButtons.OK, MessageBoxIcon.Information);

        } catch (Exception ex) {
            MessageBox.Show("Greška:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Reads the first sheet, finds the header columns, then walks every row, tracking the current
    /// location and collecting the rows that parse as assets.
    /// </summary>
    private List<OSImportRed> ParsirajXLS(string putanja) {
        var result = new List<OSImportRed>();
        string currentLokacija = "";

        // HDR=No makes the header row arrive as ordinary data so it can be searched for below;
        // IMEX=1 reads mixed-type columns as text.
        string conn = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={putanja};" +
                      $"Extended Properties=\"Excel 8.0;HDR=No;IMEX=1;TypeGuessRows=0\"";

        using var cn = new System.Data.OleDb.OleDbConnection(conn);
        cn.Open();

        // The sheet name is taken from the first entry of the provider's table list.
        var sheetName = cn.GetOleDbSchemaTable(
            System.Data.OleDb.OleDbSchemaGuid.Tables, null)?.Rows[0]["TABLE_NAME"]?.ToString()!;

        var adapter = new System.Data.OleDb.OleDbDataAdapter(
            $"SELECT * FROM [{sheetName}]", cn);
        var sviPodaci = new System.Data.DataTable();
        // The whole sheet is loaded into memory before any parsing begins.
        adapter.Fill(sviPodaci);

        // Nađi header red i indekse kolona
        int iRb = -1, iGrp = -1, iInv = -1, iNaz = -1, iStopa = -1, iDat = -1, iNab = -1, iIsp = -1;

        // First pass: the first row with a cell exactly equal to "Inv.broj" after trimming is
        // treated as the header, and each known label sets its column index. Labels not present
        // keep -1, and the loop stops after that row. If no such cell is found, fixed positions
        // are used instead (inventory number in column 2, purchase value in 8, and so on).
        foreach (System.Data.DataRow row in sviPodaci.Rows) {
            var vals = new List<string>();
            for (int c = 0; c < sviPodaci.Columns.Count; c++)
                vals.Add(row[c]?.ToString()?.Trim() ?? "");

            if (vals.Contains("Inv.broj")) {
                for (int c = 0; c < vals.Count; c++)
                    switch (vals[c]) {
                        case "Rb": iRb = c; break;
                        case "Grupa": iGrp = c; break;
                        case "Inv.broj": iInv = c; break;
                        case "Naziv OS": iNaz = c; break;
                        case "Stopa %": iStopa = c; break;
                        case "Datum nab.": iDat = c; break;
                        case "Nab.vrij.": iNab = c; break;
                        case "Ispr.vrij.": iIsp = c; break;
                    }
                break;
            }
        }

        // Fallback ako header nije nađen
        if (iInv < 0) { iRb = 0; iGrp = 1; iInv = 2; iNaz = 3; iStopa = 5; iDat = 6; iNab = 8; iIsp = 10; }

        // Second pass over all rows, including those above the header; rows that are not assets
        // are rejected by the location test, the header skip or ParsirajRed returning null.
        foreach (System.Data.DataRow row in sviPodaci.Rows) {
            var cols = new List<string>();
            for (int c = 0; c < sviPodaci.Columns.Count; c++)
                cols.Add(row[c]?.ToString()?.Trim() ?? "");

            // Only the non-empty cells count toward the two-cell location-row pattern below.
            var nonEmpty = cols.FindAll(v => !string.IsNullOrEmpty(v));

            // Detektuj naziv stanice: 2 neprazna elementa, drugi je broj (Rb)
            if (nonEmpty.Count == 2 && int.TryParse(nonEmpty[1], out _)
                && !IsDataRow(cols, iRb, iInv)) {
                // Example: cells ["A", "", "", "12"] give nonEmpty ["A", "12"], so unless the row
                // also parses as a data row, "A" becomes the location. It applies to every
                // following row until the next location row; rows before the first one get an
                // empty location.
                currentLokacija = nonEmpty[0];
                continue;
            }

            // Preskoči header red
            if (iInv >= 0 && iInv < cols.Count && cols[iInv] == "Inv.broj") continue;

            // ParsirajRed returns null for blank, total or subheading rows, which are simply
            // dropped.
            var red = ParsirajRed(cols, currentLokacija, iRb, iGrp, iInv, iNaz, iStopa, iDat, iNab, iIsp);
            if (red != null) result.Add(red);
        }

        // This guarantees callers never receive an empty list.
        if (result.Count == 0)
            throw new Exception("OleDB nije pročitao podatke.\nKoristite dugme '📄 Uvezi SQL skriptom'.");

        return result;
    }

    /// <summary>
    /// Decides whether a row looks like an asset row, so a two-cell row is not mistaken for a
    /// location row. It strips commas and dots before parsing, so "1.234" is read as 1234. Rb must
    /// fall in 1..9999 and the inventory number must be positive; a missing index or a row too
    /// short for it returns false.
    /// </summary>
    private bool IsDataRow(List<string> cols, int iRb, int iInv) {
        if (iRb < 0 || iInv < 0 || cols.Count <= Math.Max(iRb, iInv)) return false;
        string rb = cols[iRb].Replace(",", "").Replace(".", "");
        string inv = cols[iInv].Replace(",", "").Replace(".", "");
        return double.TryParse(rb, out double rbv) && rbv >= 1 && rbv <= 9999
            && double.TryParse(inv, out double iv) && iv > 0;
    }

    /// <summary>
    /// Builds one OSImportRed from a row, or returns null when the row is not an asset. Any
    /// exception, for example a value too large for the decimal casts, also yields null.
    /// </summary>
    private OSImportRed? ParsirajRed(List<string> cols, string lokacija,
        int iRb, int iGrp, int iInv, int iNaz, int iStopa, int iDat, int iNab, int iIsp) {
        try {
            // The row must reach both the inventory and purchase-value columns; when iNab is -1
            // only iInv matters.
            if (cols.Count <= Math.Max(iInv, iNab)) return null;
            string rbS = iRb >= 0 && iRb < cols.Count ? cols[iRb] : "";
            string invS = iInv >= 0 && iInv < cols.Count ? cols[iInv] : "";
            if (string.IsNullOrEmpty(rbS) || string.IsNullOrEmpty(invS)) return null;
            // Parsed with the current culture and without removing separators, unlike IsDataRow;
            // "0" or a non-number rejects the row.
            if (!double.TryParse(rbS, out double rb) || rb < 1 || rb > 9999) return null;
            if (!double.TryParse(invS, out double invD) || invD <= 0) return null;

            // Today's date is kept when the date cell is empty or matches none of the formats.
            DateTime datum = DateTime.Today;
            string datS = iDat >= 0 && iDat < cols.Count ? cols[iDat] : "";
            // Only the text before the first space is tried, which drops a time part such as
            // "5.3.2019 0:00:00". The formats are tried in order and the first match wins, so
            // "5.3.2019" is taken by "d.M.yyyy".
            if (!string.IsNullOrEmpty(datS))
                foreach (var fmt in new[] { "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "dd.MM.yy" })
                    if (DateTime.TryParseExact(datS.Split(' ')[0], fmt,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsed)) { datum = parsed; break; }

            // Missing columns and unparseable values all become 0 through ParseDecimal.
            double stopa = iStopa >= 0 && iStopa < cols.Count ? ParseDecimal(cols[iStopa]) : 0;
            double nab = iNab >= 0 && iNab < cols.Count ? ParseDecimal(cols[iNab]) : 0;
            double isp = iIsp >= 0 && iIsp < cols.Count ? ParseDecimal(cols[iIsp]) : 0;
            // A group that is not an integer stays 0, which later means no group is linked.
            int grp = 0; if (iGrp >= 0 && iGrp < cols.Count) int.TryParse(cols[iGrp], out grp);
            string naziv = iNaz >= 0 && iNaz < cols.Count ? cols[iNaz] : "";

            // The inventory number is stored as its integer part, so 1234 becomes "1234" and any
            // fraction is dropped.
            return new OSImportRed {
                InvBroj = ((int)invD).ToString(), Naziv = naziv,
                GrupaID = grp, Stopa = (decimal)stopa, DatumNab = datum,
                NabavnaVr = (decimal)nab, IspravkaVr = (decimal)isp, Lokacija = lokacija
            };
        } catch { return null; }
    }

    /// <summary>
    /// First tries invariant format with a dot decimal, for example "1234.56" gives 1234.56.
    /// Otherwise it removes dots and turns the comma into a dot, so "1.234,56" becomes "1234.56",
    /// which gives 1234.56. Blank or unparseable input returns 0.
    /// </summary>
    private double ParseDecimal(string? s) {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        s = s.Trim();
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v)) return v;
        if (double.TryParse(s.Replace(".", "").Replace(",", "."),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double v2)) return v2;
        return 0;
    }

    /// <summary>
    /// Adds only rows whose inventory number is not yet in the table; the confirmation uses a fresh
    /// existence count.
    /// </summary>
    private void BtnImportuj_Click(object? sender, EventArgs e) {
        if (_redovi.Count == 0) return;
        int vecPostoji = BrojVecPostoji();
        if (MessageBox.Show($"Importovati?\n\nNovih: {_redovi.Count - vecPostoji}\nPreskočiti: {vecPostoji}",
            "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        DoImport(sviRede: false);
    }

    /// <summary>
    /// Deletes every earlier IMPORT-tagged row and inserts all parsed rows again.
    /// </summary>
    private void BtnReimportuj_Click(object? sender, EventArgs e) {
        if (_redovi.Count == 0) return;
        // Guard: the delete is refused if fewer rows were parsed than 90% of those already
        // imported. Example: 1500 in the table gives a threshold of 1350, so 1300 parsed rows stop
        // here and 1400 go on. When nothing has been imported yet the check is skipped.
        var br = Convert.ToInt32(_db.IzvrsiUpit(
            "SELECT COUNT(*) AS Br FROM OsnovnaSredstva WHERE KorisnikUnosa='IMPORT'").Rows[0]["Br"]);

        // Upozorenje ako OleDB nije pročitao sve redove
        if (br > 0 && _redovi.Count < br * 0.9) {
            MessageBox.Show(
                $"⛔ NIJE SIGURNO BRISATI!\n\n" +
                $"U bazi: {br} sredstava\n" +
                $"XLS pročitano: {_redovi.Count} redova\n\n" +
                $"OleDB nije pročitao cijeli XLS fajl.\n" +
                $"Ako nastavite, izgubiti ćete {br - _redovi.Count} sredstava!\n\n" +
                $"✅ Koristite: '📄 Uvezi SQL skriptom'\n" +
                $"   (reimport_osnovna_sredstva.sql)",
                "Upozorenje — nepotpun XLS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The default button is No, so pressing Enter does not start the delete.
        if (MessageBox.Show($"Obrisati {br} ranije uvezenih i uvesti svih {_redovi.Count}?",
            "Potvrda", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The delete runs as a separate command before DoImport; if it fails, nothing is inserted.
        try { _db.IzvrsiNaredbu("DELETE FROM OsnovnaSredstva WHERE KorisnikUnosa='IMPORT'"); }
        catch (Exception ex) { MessageBox.Show("Greška:\n" + ex.Message); return; }
        // sviRede true skips the per-row existence check, because the earlier imports were just
        // removed.
        DoImport(sviRede: true);
    }

    /// <summary>
    /// Inserts each row of _redovi, shows progress, builds a result log, then adds default
    /// categories and reports the totals.
    /// </summary>
    private void DoImport(bool sviRede) {
        btnImportuj.Enabled = false;
        if (_btnReimportuj != null) { _btnReimportuj.Enabled = false; }
        // The progress bar advances once per row, so its maximum is the row count.
        pb.Maximum = _redovi.Count; pb.Value = 0;

        var log = new List<string[]>();
        int uvezeno = 0, preskoceno = 0, greske = 0;

        foreach (var red in _redovi) {
            pb.Value++;
            try {
                // The group is resolved or created before the existence check, so a skipped row
                // can still create a missing group.
                int grupaID = DobaviIliKreirajGrupu(red.GrupaID, red.Stopa);
                // In new-only mode the check is by InvBroj over the whole table, not only imported
                // rows; rows repeated in the file are inserted once and then reported as existing.
                if (!sviRede) {
                    var chk = _db.IzvrsiUpit("SELECT ID FROM OsnovnaSredstva WHERE InvBroj=@inv",
                        new SqlParameter("@inv", red.InvBroj));
                    if (chk.Rows.Count > 0) {
                        preskoceno++;
                        log.Add(new[] { "⏭️", red.InvBroj, red.Naziv, red.Lokacija, "Već postoji" });
                        continue;
                    }
                }
                // The purchase date also fills DatumAktivacije, Status is 1, a group ID of 0 is
                // stored as NULL and an empty location as "-".
                _db.IzvrsiNaredbu(@"
                        INSERT INTO OsnovnaSredstva
                            (InvBroj,Naziv,GrupaID,StopaAmortizacije,DatumNabavke,DatumAktivacije,
                             NabavnaVrijednost,IspravkaVrijednosti,Status,Lokacija,KorisnikUnosa,DatumUnosa)
                        VALUES (@inv,@naz,@grp,@stopa,@dat,@dat,@nab,@isp,1,@lok,'IMPORT',GETDATE())",
                    new SqlParameter("@inv", red.InvBroj), new SqlParameter("@naz", red.Naziv),
                    new SqlParameter("@grp", grupaID > 0 ? (object)grupaID : DBNull.Value),
                    new SqlParameter("@stopa", red.Stopa), new SqlParameter("@dat", red.DatumNab),
                    new SqlParameter("@nab", red.NabavnaVr), new SqlParameter("@isp", red.IspravkaVr),
                    new SqlParameter("@lok", string.IsNullOrWhiteSpace(red.Lokacija) ? "-" : red.Lokacija));
                uvezeno++;
                log.Add(new[] { "✅", red.InvBroj, red.Naziv, red.Lokacija,
                    $"Nab:{red.NabavnaVr:N2} Isp:{red.IspravkaVr:N2}" });
            } catch (Exception ex) {
                // A failure in one row is counted and logged, and the loop continues with the next
                // row.
                greske++;
                log.Add(new[] { "❌", red.InvBroj, red.Naziv, red.Lokacija, ex.Message });
            }
            // Every 100 rows the label is updated and DoEvents keeps the window responsive.
            if (pb.Value % 100 == 0) { lblStatus.Text = $"🔄 {uvezeno}/{_redovi.Count}..."; Application.DoEvents(); }
        }

        // Runs once after all inserts, giving every group without a category, including ones just
        // created, a default category.
        KreirajDefaultKategorijePoslije();

        // The log rows fill the Log tab, which is selected at the end so the per-row results are
        // visible.
        var logTable = new System.Data.DataTable();
        logTable.Columns.AddRange(new[] {
            new System.Data.DataColumn(""), new System.Data.DataColumn("Inv.br."),
            new System.Data.DataColumn("Naziv"), new System.Data.DataColumn("Lokacija"), new System.Data.DataColumn("Rezultat")
        });
        foreach (var r in log) logTable.Rows.Add(r);
        _gridLog.DataSource = logTable;
        if (_gridLog.Columns.Count > 0) {
            _gridLog.Columns[0].Width = 35; _gridLog.Columns[1].Width = 75;
            _gridLog.Columns[2].Width = 280; _gridLog.Columns[3].Width = 200; _gridLog.Columns[4].Width = 350;
        }
        _tabs.SelectedIndex = 1;
        lblStatus.Text = $"✅ {uvezeno} uvezeno | {preskoceno} preskočeno | {greske} grešaka";
        lblStatus.ForeColor = greske > 0 ? System.Drawing.Color.FromArgb(160, 80, 0) : System.Drawing.Color.FromArgb(39, 130, 70);
        pnlStatus.BackColor = greske > 0 ? System.Drawing.Color.FromArgb(255, 243, 220) : System.Drawing.Color.FromArgb(215, 255, 215);
        pb.Value = pb.Maximum;
        MessageBox.Show($"✅ {uvezeno} uvezeno | {preskoceno} preskočeno | {greske} grešaka", "Import završen",
            MessageBoxButtons.OK, greske > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    // ── Generiši SQL skriptu iz trenutnih redova ──────────────────
    private void GenerirajSQL() {
        // Writes a script that repeats the reimport inside one transaction. It deletes IMPORT
        // rows, creates each missing group with one category, then inserts every row as literal
        // values. Names and locations have their single quotes doubled; numbers use invariant
        // formatting so the decimal separator is always a dot.
        if (_redovi.Count == 0) {
            MessageBox.Show("Najprije učitajte XLS fajl (Analiziraj)!", "Upozorenje",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var dlg = new SaveFileDialog {
            Filter = "SQL fajl|*.sql",
            FileName = $"reimport_osnovna_sredstva_{DateTime.Now:yyyyMMdd}.sql",
            Title = "Sačuvaj SQL skriptu za budući import"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;

        try {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            // Header
            sb.AppendLine($"-- REIMPORT: Osnovna sredstva — {_redovi.Count} stavki");
            sb.AppendLine($"-- Generisano: {DateTime.Now:dd.MM.yyyy HH:mm}");
            sb.AppendLine("-- Koristiti: Import OS → Uvezi SQL skriptom");
            sb.AppendLine();
            // The delete, group creation and all inserts commit or fail together as a single
            // transaction.
            sb.AppendLine("BEGIN TRANSACTION;");
            sb.AppendLine();
            sb.AppendLine("-- Obriši ranije uvezena (sačuvaj ručno unesena)");
            sb.AppendLine("DELETE FROM OsnovnaSredstva WHERE KorisnikUnosa='IMPORT';");
            sb.AppendLine("PRINT CONCAT('Obrisano: ', @@ROWCOUNT, ' ranije uvezenih');");
            sb.AppendLine();

            // Grupe
            var grupeDodane = new HashSet<int>();
            // The HashSet emits each positive group code only once, however many rows use it.
            foreach (var red in _redovi) {
                if (red.GrupaID > 0 && !grupeDodane.Contains(red.GrupaID)) {
                    grupeDodane.Add(red.GrupaID);
                    sb.AppendLine($"IF NOT EXISTS(SELECT 1 FROM GrupeOS WHERE RTRIM(Sifra)='{red.GrupaID}')");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  INSERT INTO GrupeOS(Sifra,Naziv,DefaultStopa,DefaultVijek,KontoNabavke,KontoAmortizacije,KontoIspravke)");
                    sb.AppendLine($"  VALUES('{red.GrupaID}','Grupa {red.GrupaID}  <- PODESITE',0,0,'','','');");
                    sb.AppendLine("  INSERT INTO KategorijeOS(GrupaID,Naziv,DefaultStopa)");
                    sb.AppendLine($"  SELECT ID,'Grupa {red.GrupaID}',0 FROM GrupeOS WHERE RTRIM(Sifra)='{red.GrupaID}'");
                    sb.AppendLine($"  AND NOT EXISTS(SELECT 1 FROM KategorijeOS k JOIN GrupeOS g ON k.GrupaID=g.ID WHERE RTRIM(g.Sifra)='{red.GrupaID}');");
                    sb.AppendLine("END");
                }
            }
            sb.AppendLine();
            // @GrupaID is declared once and set again before every INSERT, to the group's ID or to
            // NULL.
            sb.AppendLine("DECLARE @GrupaID INT;");
            sb.AppendLine();

            // Insert statements
            string? currLok = null;
            foreach (var red in _redovi) {
                // A location comment line is written whenever the location changes between
                // consecutive rows.
                if (red.Lokacija != currLok) {
                    sb.AppendLine($"-- === {red.Lokacija} ===");
                    currLok = red.Lokacija;
                }
                string naziv = red.Naziv.Replace("'", "''");
                string lok = (red.Lokacija ?? "-").Replace("'", "''");
                sb.AppendLine(red.GrupaID > 0 ? $"SET @GrupaID=(SELECT TOP 1 ID FROM GrupeOS WHERE RTRIM(Sifra)='{red.GrupaID}');" : "SET @GrupaID=NULL;");
                sb.AppendLine($"INSERT INTO OsnovnaSredstva(InvBroj,Naziv,GrupaID,StopaAmortizacije,");
                sb.AppendLine($"DatumNabavke,DatumAktivacije,NabavnaVrijednost,IspravkaVrijednosti,");
                sb.AppendLine($"Status,Lokacija,KorisnikUnosa,DatumUnosa)");
                // The dates on the next line are written as yyyy-MM-dd literals.
                sb.AppendLine($" VALUES(N'{red.InvBroj}',N'{naziv}',@GrupaID,{red.Stopa.ToString(inv)},");
                sb.AppendLine($"'{red.DatumNab:yyyy-MM-dd}','{red.DatumNab:yyyy-MM-dd}',{red.NabavnaVr.ToString(inv)},{red.IspravkaVr.ToString(inv)},");
                sb.AppendLine($"1,N'{lok}','IMPORT',GETDATE());");
            }
            sb.AppendLine();
            sb.AppendLine("COMMIT;");
            sb.AppendLine();
            sb.AppendLine("SELECT COUNT(*) AS Uvezeno FROM OsnovnaSredstva WHERE KorisnikUnosa='IMPORT';");

            // Saved as UTF-8, the encoding BtnSQL_Click reads back.
            File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            var r2 = MessageBox.Show($"✅ SQL skripta sačuvana!\n{dlg.FileName}\n\nSkripta sadrži {_redovi.Count} INSERT naredbi.\n\nOtvoriti folder?",
                "Sačuvano", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // The /select switch opens Explorer with the saved file highlighted.
            if (r2 == DialogResult.Yes)
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{dlg.FileName}\"");
        } catch (Exception ex) {
            MessageBox.Show("Greška:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Looks up a group ID by its code text; RTRIM lets trailing-padded codes match. A code of zero
    /// or less, no match, or any query error returns 0.
    /// </summary>
    private int DobaviGrupuID(int sifra) {
        if (sifra <= 0) return 0;
        try {
            var dt = _db.IzvrsiUpit(
                "SELECT TOP 1 ID FROM GrupeOS WHERE RTRIM(Sifra)=@s", new SqlParameter("@s", sifra.ToString()));
            return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["ID"]) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns the existing group ID, or inserts a placeholder group with zero defaults and empty
    /// accounts and reads its new ID back. Zero means no group, either because the code was not
    /// positive or because creation failed.
    /// </summary>
    private int DobaviIliKreirajGrupu(int sifra, decimal stopa) {
        if (sifra <= 0) return 0;
        var id = DobaviGrupuID(sifra);
        if (id > 0) return id;
        try {
            _db.IzvrsiNaredbu("INSERT INTO GrupeOS(Sifra,Naziv,DefaultStopa,DefaultVijek,KontoNabavke,KontoAmortizacije,KontoIspravke) VALUES(@s,@n,0,0,'','','')",
                new SqlParameter("@s", sifra.ToString()), new SqlParameter("@n", $"Grupa {sifra}  ← PODESITE"));
            return DobaviGrupuID(sifra);
        } catch { return 0; }
    }

    /// <summary>
    /// For each group without a category, inserts one category with the group's name and default
    /// rate. A failure on one group skips only that group, and a failed lookup skips them all.
    /// </summary>
    private void KreirajDefaultKategorijePoslije() {
        try {
            var novo = _db.IzvrsiUpit("SELECT g.ID,g.Naziv,g.DefaultStopa FROM GrupeOS g WHERE NOT EXISTS(SELECT 1 FROM KategorijeOS k WHERE k.GrupaID=g.ID)");
            foreach (System.Data.DataRow row in novo.Rows)
                try {
                    _db.IzvrsiNaredbu("INSERT INTO KategorijeOS(GrupaID,Naziv,DefaultStopa) VALUES(@g,@n,@s)",
                        new SqlParameter("@g", Convert.ToInt32(row["ID"])),
                        new SqlParameter("@n", row["Naziv"].ToString()!),
                        new SqlParameter("@s", Convert.ToDecimal(row["DefaultStopa"])));
                } catch { }
        } catch { }
    }

    /// <summary>
    /// Counts parsed rows whose InvBroj already exists, with one query per row; an inventory number
    /// repeated in the file is counted each time it appears.
    /// </summary>
    private int BrojVecPostoji() {
        if (_redovi.Count == 0) return 0; int cnt = 0;
        foreach (var r in _redovi)
            if (_db.IzvrsiUpit("SELECT 1 FROM OsnovnaSredstva WHERE InvBroj=@inv",
                new SqlParameter("@inv", r.InvBroj)).Rows.Count > 0) cnt++;
        return cnt;
    }

    /// <summary>
    /// Fills the preview with formatted text; N2 and the date format follow the current culture.
    /// </summary>
    private void PopuniGridPregled() {
        var dt = new System.Data.DataTable();
        dt.Columns.AddRange(new[] {
            new System.Data.DataColumn("Inv.br."), new System.Data.DataColumn("Naziv"), new System.Data.DataColumn("Lokacija"),
            new System.Data.DataColumn("Stopa%"), new System.Data.DataColumn("Nab.vrij."),
            new System.Data.DataColumn("Ispravka"), new System.Data.DataColumn("Datum"), new System.Data.DataColumn("Gr.")
        });
        foreach (var r in _redovi)
            dt.Rows.Add(r.InvBroj, r.Naziv, r.Lokacija, r.Stopa.ToString("N2"),
                r.NabavnaVr.ToString("N2"), r.IspravkaVr.ToString("N2"),
                r.DatumNab.ToString("dd.MM.yyyy"), r.GrupaID);
        _gridPregled.DataSource = dt;
        if (_gridPregled.Columns.Count > 0) {
            _gridPregled.Columns[0].Width = 80; _gridPregled.Columns[1].Width = 300;
            _gridPregled.Columns[2].Width = 200; _gridPregled.Columns[3].Width = 60;
            _gridPregled.Columns[4].Width = 100; _gridPregled.Columns[5].Width = 100;
            _gridPregled.Columns[6].Width = 90; _gridPregled.Columns[7].Width = 50;
        }
    }

    /// <summary>
    /// Read-only grid shared by the preview and log tabs; DataError is cancelled so an unsuitable
    /// cell value does not raise the default error dialog.
    /// </summary>
    private DataGridView KreirajGrid() => new DataGridView {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = System.Drawing.Color.White,
        BorderStyle = BorderStyle.None, RowHeadersVisible = false,
        ColumnHeadersHeight = 30, RowTemplate = { Height = 24 },
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
            BackColor = System.Drawing.Color.FromArgb(30, 64, 115), ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold)
        },
        AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = System.Drawing.Color.FromArgb(248, 250, 255) },
    }.Also(g => g.DataError += (s, e) => { e.Cancel = true; });

    /// <summary>
    /// Flat, borderless button 28 pixels high at the given position, width and background colour,
    /// with white bold text.
    /// </summary>
    private Button Btn(string t, int x, int y, int w, System.Drawing.Color bg) => new Button {
        Text = t, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, 28),
        BackColor = bg, ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat,
        Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold)
    }.Also(b => b.FlatAppearance.BorderSize = 0);
}
