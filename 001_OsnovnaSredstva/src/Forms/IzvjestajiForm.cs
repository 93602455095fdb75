/*
 * Shows fixed-asset reports in a read-only grid and exports the table on screen to CSV, to an
 * Excel workbook or to a printable HTML page. A combo box picks one of sixteen reports.
 * UcitajIzvjestaj maps the selected index either to a DAL call or to one of the private query
 * methods below. Each returns a DataTable that becomes the grid's DataSource. The year box feeds
 * the yearly reports and the print header, and the two date pickers feed the period reports. The
 * three export handlers read that same DataTable back from the grid instead of querying again, and
 * they share ParsirajBroj to decide which cells are numbers to align, format and total.
 */
using System.Data;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Helpers;
using System.Data.SqlClient;

namespace OsnovnaSredstva.Forms
{
    /// <summary>
    /// A dialog that owns its own DAL instance and all its controls. Fields initialised with null!
    /// are assigned in InicijalizirajFormu, which the constructor runs before anything reads them.
    /// </summary>
    public class IzvjestajiForm : Form
    {
        /// <summary>
        /// With no argument the form opens on the group recapitulation, exactly as if "grupe" were
        /// passed.
        /// </summary>
        public IzvjestajiForm() : this("grupe") { }
        /// <summary>
        /// Serves the group recapitulation, the yearly depreciation report and the fallback
        /// summary; every other report queries DatabaseManager.Instance directly.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();
        private DataGridView _grid = null!;
        private ComboBox     _cmbIzvjestaj = null!;
        /// <summary>
        /// Feeds the yearly depreciation and new-acquisitions reports and is printed in the HTML
        /// header.
        /// </summary>
        private NumericUpDown _numGodina = null!;
        /// <summary>
        /// Start and end of the period for the three period reports; those methods swap the two
        /// bounds if the end comes first.
        /// </summary>
        private DateTimePicker _dtOd = null!;
        private DateTimePicker _dtDo = null!;

        /// <summary>
        /// Builds the controls first, because _cmbIzvjestaj is null until then. It then picks the
        /// starting report by key: "grupe" selects index 1, "lokacija" index 2, "gk" the ledger
        /// reconciliation at index 11, and any other value the asset book at index 0. No
        /// SelectedIndexChanged handler is attached, so the first load is started explicitly here.
        /// After that, reports load only from the Prikaži button.
        /// </summary>
        public IzvjestajiForm(string tip) { InicijalizirajFormu(); _cmbIzvjestaj.SelectedIndex = tip switch { "grupe" => 1, "lokacija" => 2, "gk" => 11, _ => 0 }; HelpService.Attach(this, "izvjestaji.html"); UcitajIzvjestaj(); }

        private void InicijalizirajFormu()
        {
            Text = "📄  Izvještaji - Osnovna sredstva";
            Size = new Size(1100, 650);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(30, 64, 115) };
            new Label { Text = "  📄  Izvještaji — Osnovna sredstva", ForeColor = Color.White, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }
                .Also(l => pnlTop.Controls.Add(l));

            // Toolbar panel that holds the report selector, the year and period inputs and the
            // action buttons, all placed at fixed pixel positions.
            var c = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(8) };
            c.Controls.Add(new Label { Text = "Izvještaj:", Location = new Point(10, 16), AutoSize = true });
            // Item order is shared with UcitajIzvjestaj and the constructor: each position selects
            // the query at the same switch index, so inserting or reordering entries must be
            // mirrored in both places. The item text also becomes the Excel file and sheet name
            // and the printed title.
            _cmbIzvjestaj = new ComboBox
            {
                Location = new Point(80, 12), Width = 290, DropDownStyle = ComboBoxStyle.DropDownList,
                Items =
                {
                    "📗  Knjiga OS (zakonski izvještaj)", "📊  Rekapitulacija po grupama",
                    "📍  OS po lokaciji",                "👤  OS po odgovornom licu",
                    "💼  OS po kontima",                 "📋  Godišnji obračun amortizacije",
                    "🆕  Nova nabavke u periodu",        "✅  Potpuno amortizovana (sadašnja = 0)",
                    "⏳  Neamortizovana (sadašnja > 0)", "📉  Rashodovana / prodata sredstva",
                    "📃  Inventurna lista (za štampu)",
                    "⚖️  Usklađenje s Glavnom Knjigom",
                    "📆  Amortizacija za period",
                    "🔄  Promjene vrijednosti / revalorizacije",
                    "🗓️  Rashod / prodaja u periodu",
                    "🛡️  Kontrola OS / nepravilnosti"
                },
                SelectedIndex = 0
            };
            c.Controls.Add(_cmbIzvjestaj);
            c.Controls.Add(new Label { Text = "Godina:", Location = new Point(385, 16), AutoSize = true });
            // Accepts years 2000–2100 and starts at the current year.
            _numGodina = new NumericUpDown { Location = new Point(435, 12), Width = 75,
                Minimum = 2000, Maximum = 2100, Value = DateTime.Now.Year };
            c.Controls.Add(_numGodina);
            c.Controls.Add(new Label { Text = "Od:", Location = new Point(385, 50), AutoSize = true });
            // The period starts on 1 January of the current year and ends today.
            _dtOd = new DateTimePicker { Location = new Point(415, 46), Width = 120,
                Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Now.Year, 1, 1) };
            c.Controls.Add(_dtOd);
            c.Controls.Add(new Label { Text = "Do:", Location = new Point(545, 50), AutoSize = true });
            _dtDo = new DateTimePicker { Location = new Point(575, 46), Width = 120,
                Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            c.Controls.Add(_dtDo);

            var btnPrikaži = new Button { Text = "▶  Prikaži", Location = new Point(525, 11), Size = new Size(100, 28),
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnPrikaži.FlatAppearance.BorderSize = 0;
            // Reloads the selected report; changing the combo or the dates on their own does not
            // refresh the grid.
            btnPrikaži.Click += (_, _) => UcitajIzvjestaj();
            c.Controls.Add(btnPrikaži);

            var btnExcel = new Button { Text = "📊  Excel", Location = new Point(635, 11), Size = new Size(90, 28),
                BackColor = Color.FromArgb(39, 130, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnExcel.FlatAppearance.BorderSize = 0;
            btnExcel.Click += BtnExportExcel_Click;
            c.Controls.Add(btnExcel);

            var btnCsv = new Button { Text = "💾  CSV", Location = new Point(732, 11), Size = new Size(75, 28),
                BackColor = Color.FromArgb(243, 156, 18), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnCsv.FlatAppearance.BorderSize = 0;
            btnCsv.Click += BtnExport_Click;
            c.Controls.Add(btnCsv);

            var btnStampaj = new Button { Text = "🖨️  Štampaj", Location = new Point(814, 11), Size = new Size(100, 28),
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnStampaj.FlatAppearance.BorderSize = 0;
            // Printing goes through an HTML file opened in the default browser, not through a
            // WinForms print dialog.
            btnStampaj.Click += BtnStampaHtml_Click;
            c.Controls.Add(btnStampaj);

            // Columns are generated from whatever DataTable the selected report returns, so the
            // column headers are the SQL aliases of that query.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, ColumnHeadersHeight = 33,
                RowTemplate = { Height = 26 }, GridColor = Color.FromArgb(220, 225, 240),
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                    { BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 250, 255) }
            };
            // Adds KM money formatting at display time only; the bound values stay unchanged for
            // the exports.
            _grid.CellFormatting += Grid_CellFormatting;

            // WinForms docks from the back of the z-order. pnlTop, added last, takes the top edge
            // first, the toolbar docks under it, and the Fill grid takes the remaining space.
            // Adding the grid first is what keeps it from covering the two panels.
            Controls.AddRange(new Control[] { _grid, c, pnlTop });
        }

        /// <summary>
        /// Runs the query for the selected report and binds its table to the grid. An index outside
        /// 0–15, such as -1 when nothing is selected, falls through to the summary balance. On any
        /// exception a message box is shown and the grid keeps the previous report.
        /// </summary>
        private void UcitajIzvjestaj()
        {
            try
            {
                int god = (int)_numGodina.Value;
                int sel = _cmbIzvjestaj.SelectedIndex;
                DataTable dt;
                switch (sel)
                {
                    case 0:  dt = IzvrsiKnjigaOS();                                       break;
                    case 1:  dt = _dal.IzvjestajiPoGrupama();                            break;
                    case 2:  dt = IzvrsiPoLokaciji();                                     break;
                    case 3:  dt = IzvrsiPoOdgLicu();                                      break;
                    case 4:  dt = IzvrsiPoKontima();                                      break;
                    case 5:  dt = _dal.IzvjestajiAmortizacijeZaGodinu(god);               break;
                    case 6:  dt = IzvrsiNoveNabavke(god);                                 break;
                    case 7:  dt = IzvrsiPotpunoAmort();                                   break;
                    case 8:  dt = IzvrsiNeamortizovana();                                 break;
                    case 9:  dt = IzvrsiRashodovana();                                    break;
                    case 10: dt = IzvrsiInventurnaLista();                                break;
                    case 11: dt = IzvrsiUskladjenjeGK();                                  break;
                    // The .Date calls strip the time of day, so the period bounds are whole days.
                    case 12: dt = IzvrsiAmortizacijaPeriod(_dtOd.Value.Date, _dtDo.Value.Date);        break;
                    case 13: dt = IzvrsiPromjeneVrijednosti(_dtOd.Value.Date, _dtDo.Value.Date);       break;
                    case 14: dt = IzvrsiRashodProdajaPeriod(_dtOd.Value.Date, _dtDo.Value.Date);       break;
                    case 15: dt = IzvrsiKontrolaOS();                                     break;
                    default: dt = _dal.SumarniBilansOS();                                 break;
                }
                _grid.DataSource = dt;
                // Sizes every column to its widest cell; this is repeated after each bind because
                // setting a new DataSource regenerates the columns.
                foreach (DataGridViewColumn col in _grid.Columns)
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            }
            catch (Exception ex) { MessageBox.Show("Greška pri učitavanju:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Formats money on screen. It applies to data rows in columns whose name contains
        /// Vrijednost, Nabavna, Ispravka or Amortizacija. A value that parses as decimal is shown
        /// with N2 plus " KM", for example 1234.5 becomes "1.234,50 KM" in a culture that groups
        /// with dots and uses a decimal comma.
        /// </summary>
        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // RowIndex -1 is the header row; null and DBNull cells are left to the grid's default
            // rendering.
            if (e.RowIndex < 0 || e.Value == null || e.Value == DBNull.Value) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            if (col.Contains("Vrijednost") || col.Contains("Nabavna") || col.Contains("Ispravka") || col.Contains("Amortizacija"))
            {
                // Text in a matching column that is not a number, such as a dash placeholder, is
                // shown unchanged.
                if (decimal.TryParse(e.Value.ToString(), out decimal v))
                {
                    e.Value = v.ToString("N2") + " KM";
                    e.FormattingApplied = true;
                    // The alignment is set on the column style from inside the cell event, so once
                    // any cell of the column is formatted the whole column is right-aligned.
                    _grid.Columns[e.ColumnIndex].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        }

        /// <summary>
        /// Writes the bound DataTable as semicolon-separated text, a quoted header row followed by
        /// one line per row. It reads the table and not the grid cells, so the on-screen KM suffix
        /// is not exported. Numbers and dates appear in their ToString form for the current
        /// culture, and DBNull becomes an empty quoted field.
        /// </summary>
        private void BtnExport_Click(object? sender, EventArgs e)
        {
            // Exports only a DataTable source that has rows; an empty report shows a notice and
            // writes no file.
            if (_grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
            { MessageBox.Show("Nema podataka za izvoz!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The suggested file name carries today's date as yyyyMMdd.
            using var sfd = new SaveFileDialog { Filter = "CSV fajl|*.csv", FileName = $"OS_Izvjestaj_{DateTime.Now:yyyyMMdd}.csv", Title = "Izvoz u CSV" };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                var sb = new System.Text.StringBuilder();
                var headers = new System.Collections.Generic.List<string>();
                foreach (DataColumn col in dt.Columns) headers.Add("\"" + col.ColumnName + "\"");
                sb.AppendLine(string.Join(";", headers));
                foreach (DataRow row in dt.Rows)
                {
                    var cells = new System.Collections.Generic.List<string>();
                    // Every field is quoted and inner quotes are doubled, so a value 5" disk is
                    // written as "5"" disk". This keeps semicolons and quotes inside values from
                    // breaking the columns.
                    foreach (object? item in row.ItemArray) cells.Add("\"" + (item?.ToString() ?? "").Replace("\"", "\"\"") + "\"");
                    sb.AppendLine(string.Join(";", cells));
                }
                // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs
                // recognise UTF-8 for letters such as š and ž.
                File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show("CSV izvoz uspješan!\n" + sfd.FileName, "Uspjeh", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Greška:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Builds an .xlsx file with ClosedXML from the bound DataTable. The header row is styled
        /// and frozen. Data start at row 2, cells that look numeric are written as real numbers
        /// formatted #,##0.00, and rows are shaded alternately. A totals row holds SUM formulas for
        /// each column with at least one number. Afterwards the user is offered to open the saved
        /// file.
        /// </summary>
        private void BtnExportExcel_Click(object? sender, EventArgs e)
        {
            if (_grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
            { MessageBox.Show("Nema podataka!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string naziv = _cmbIzvjestaj.SelectedItem?.ToString()?.Replace("  ", " ").Trim() ?? "Izvjestaj";
            // The combo text is cleaned into a file and sheet name: double spaces collapse, then
            // the regex removes anything that is neither a word character nor whitespace. "📗
            // Knjiga OS (zakonski izvještaj)" becomes "Knjiga OS zakonski izvještaj": the emoji
            // and the parentheses go, while letters like š stay.
            naziv = System.Text.RegularExpressions.Regex.Replace(naziv, "[^\\w\\s]", "").Trim();
            using var sfd = new SaveFileDialog { Filter = "Excel fajl|*.xlsx", FileName = $"{naziv}_{DateTime.Now:yyyyMMdd}.xlsx", Title = "Sačuvaj Excel" };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                // The using declaration disposes the workbook after SaveAs, and also when an
                // exception leaves the block.
                using var wb = new ClosedXML.Excel.XLWorkbook();
                // Excel sheet names have a length limit of 31 characters and cannot contain
                // characters like / or :, which the cleanup above already removed; cutting at 30
                // keeps the name within the limit.
                var ws = wb.Worksheets.Add(naziv.Length > 30 ? naziv.Substring(0, 30) : naziv);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    var cell = ws.Cell(1, i + 1);
                    cell.Value = dt.Columns[i].ColumnName;
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(30, 64, 115);
                    cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    cell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                }
                for (int r = 0; r < dt.Rows.Count; r++)
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        var cell = ws.Cell(r + 2, c + 1);
                        // Table row r goes to sheet row r + 2, below the header. DBNull cells stay
                        // empty. Cells that ParsirajBroj accepts become numbers that Excel can
                        // sum. All other cells are written as text, which keeps a code such as
                        // 0123 with its leading zero.
                        object? val = dt.Rows[r][c];
                        if (val != null && val != DBNull.Value)
                        {
                            if (ParsirajBroj(val, out decimal num))
                            { cell.Value = num; cell.Style.NumberFormat.Format = "#,##0.00"; cell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right; }
                            else cell.Value = val.ToString();
                        }
                        // Shading goes on odd table rows, which are sheet rows 3, 5 and so on,
                        // including their empty cells.
                        if (r % 2 == 1) cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(248, 250, 255);
                    }
                // Column widths are fitted before the totals row exists, so they follow only the
                // header and the data.
                ws.Columns().AdjustToContents();
                // The totals sit one row below the last data row: with 10 rows, data fill sheet
                // rows 2–11 and the totals go to row 12.
                int totalRow = dt.Rows.Count + 2; bool hasTotals = false;
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    // A column counts as numeric as soon as one of its cells parses, even if the
                    // other cells are text.
                    bool isNum = false;
                    foreach (DataRow r in dt.Rows)
                        if (ParsirajBroj(r[c], out _)) { isNum = true; break; }
                    if (!isNum) continue;
                    // Turns the column index into its letter for the A1 formula, 0 → A and 4 → E.
                    // With totalRow 12, column E gets =SUM(E2:E11).
                    char cl = (char)(65 + c);
                    var tc = ws.Cell(totalRow, c + 1);
                    tc.FormulaA1 = $"=SUM({cl}2:{cl}{totalRow - 1})";
                    tc.Style.Font.Bold = true;
                    tc.Style.NumberFormat.Format = "#,##0.00";
                    tc.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(215, 228, 255);
                    hasTotals = true;
                }
                // Written after the formula loop, so this label replaces any SUM that was placed
                // in the first column. It appears only when at least one column got a total.
                if (hasTotals) { ws.Cell(totalRow, 1).Value = "UKUPNO:"; ws.Cell(totalRow, 1).Style.Font.Bold = true; }
                // Keeps the header row visible while scrolling.
                ws.SheetView.FreezeRows(1);
                wb.SaveAs(sfd.FileName);
                // UseShellExecute hands the .xlsx file to whatever program is associated with that
                // file type.
                if (MessageBox.Show("Excel sačuvan!\n" + sfd.FileName + "\n\nOtvoriti?",
                    "Uspjeh", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Greška Excel:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Renders the bound table as an HTML page and opens it in the default browser, where its
        /// button calls window.print(). The page holds a company letterhead from DatabaseManager,
        /// the report title, today's date, the selected year and a record count. It then shows the
        /// table with a totals footer and two signature fields, and is saved to the temp folder
        /// before opening.
        /// </summary>
        private void BtnStampaHtml_Click(object? sender, EventArgs e)
        {
            if (_grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
            { MessageBox.Show("Nema podataka za štampu!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // Supplies the company name, address, place and tax and ID numbers for the
                // letterhead and the footer; each value is passed through Esc before it is
                // embedded.
                var firma = DatabaseManager.Instance.DobaviObrotiaPodatke();
                string naziv = _cmbIzvjestaj.SelectedItem?.ToString()?.Trim() ?? "Izvještaj";
                string datum = DateTime.Now.ToString("dd.MM.yyyy");
                var sb = new System.Text.StringBuilder();

                sb.AppendLine("<!DOCTYPE html><html lang='bs'><head><meta charset='UTF-8'>");
                sb.AppendLine($"<title>{naziv}</title>");
                // The @media print rule hides the .no-print button on paper and narrows the page
                // margins.
                sb.AppendLine(@"<style>
* { margin:0; padding:0; box-sizing:border-box; }
body { font-family: Arial, sans-serif; font-size: 11px; color: #111; margin: 10mm 12mm; }
.header { display:flex; justify-content:space-between; align-items:flex-start; margin-bottom:6mm; }
.firma h2 { font-size:15px; color:#1e4073; margin-bottom:2px; }
.firma p { font-size:10px; color:#555; }
.doc-title { text-align:right; }
.doc-title h1 { font-size:18px; color:#1e4073; }
.doc-title p { font-size:10px; color:#555; }
.separator { border-top:2px solid #1e4073; margin:4mm 0; }
table { width:100%; border-collapse:collapse; margin-top:4mm; }
thead th { background:#1e4073; color:#fff; padding:5px 7px; text-align:left; font-size:10px; border:1px solid #1e4073; }
tbody td { padding:4px 7px; border:1px solid #ddd; font-size:10px; }
tbody tr:nth-child(even) { background:#f5f7ff; }
tbody tr:last-child td { font-weight:bold; background:#e8eeff; }
.total-row td { background:#1e4073 !important; color:#fff !important; font-weight:bold; }
.footer { margin-top:8mm; display:flex; justify-content:space-between; font-size:9px; color:#777; }
.potpisi { display:flex; justify-content:space-around; margin-top:15mm; }
.potpis { text-align:center; width:60mm; border-top:1px solid #333; padding-top:3mm; font-size:10px; }
.info-bar { background:#f0f4ff; border:1px solid #d0d8f0; padding:4px 8px; margin-bottom:4mm; font-size:10px; color:#333; border-radius:4px; }
@media print { .no-print { display:none; } body { margin:5mm 8mm; } }
.print-btn { background:#1e4073; color:#fff; border:none; padding:8px 20px; cursor:pointer; border-radius:4px; font-size:12px; margin-bottom:6mm; }
</style></head><body>");
                sb.AppendLine("<button class='print-btn no-print' onclick='window.print()'>🖨️ Štampaj</button>");

                sb.AppendLine("<div class='header'>");
                sb.AppendLine($"<div class='firma'><h2>{Esc(firma.Naziv)}</h2><p>{Esc(firma.Adresa)}, {Esc(firma.Mjesto)}<br>PDV: {Esc(firma.PDVBroj)} | ID: {Esc(firma.IDBroj)}</p></div>");
                sb.AppendLine($"<div class='doc-title'><h1>{Esc(naziv)}</h1><p>Datum: {datum}<br>Godina: {_numGodina.Value}</p></div>");
                sb.AppendLine("</div><div class='separator'></div>");
                sb.AppendLine($"<div class='info-bar'>Ukupno zapisa: <strong>{dt.Rows.Count}</strong></div>");
                sb.AppendLine("<table><thead><tr>");
                foreach (DataColumn col in dt.Columns) sb.AppendLine($"<th>{Esc(col.ColumnName)}</th>");
                sb.AppendLine("</tr></thead><tbody>");

                // Running totals per column. hasNum marks the columns where at least one cell
                // parsed as a number, and only those get a sum in the footer.
                var totals = new decimal[dt.Columns.Count]; var hasNum = new bool[dt.Columns.Count];
                foreach (DataRow row in dt.Rows)
                {
                    sb.AppendLine("<tr>");
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        // DBNull turns into an empty string here, and ParsirajBroj rejects it as
                        // well, so empty cells add nothing to the totals.
                        string val = row[c]?.ToString() ?? "";
                        bool isNum = ParsirajBroj(row[c], out decimal dn);
                        if (isNum) { totals[c] += dn; hasNum[c] = true; }
                        // Numeric cells are right-aligned inline. The cell keeps its original
                        // ToString text; only the footer is reformatted with N2.
                        string cls = isNum ? " style='text-align:right'" : "";
                        sb.AppendLine($"<td{cls}>{Esc(val)}</td>");
                    }
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</tbody>");
                // The footer is written only if some column had numbers. Columns without numbers
                // get an empty cell, except the first, which carries the UKUPNO: label. For
                // example, cells 100 and 250,50 in one column total 350.5, shown with two decimals
                // in the current culture.
                if (Array.Exists(hasNum, x => x)) { sb.AppendLine("<tfoot><tr class='total-row'>");
                    for (int c = 0; c < dt.Columns.Count; c++) { if (hasNum[c]) sb.AppendLine($"<td style='text-align:right'>{totals[c]:N2}</td>"); else sb.AppendLine(c == 0 ? "<td>UKUPNO:</td>" : "<td></td>"); }
                    sb.AppendLine("</tr></tfoot>"); }
                sb.AppendLine("</table>");
                sb.AppendLine($"<div class='footer'><span>Dokument generisan: {DateTime.Now:dd.MM.yyyy HH:mm}</span><span>{Esc(firma.Naziv)}</span></div>");
                sb.AppendLine("<div class='potpisi'><div class='potpis'>Sačinio</div><div class='potpis'>Ovjerio</div></div>");
                sb.AppendLine("</body></html>");

                // Builds the temp file name from the report title. Spaces and slashes become
                // underscores, then any remaining invalid file-name characters split the string
                // and the parts are rejoined with underscores. The timestamp to the second gives
                // each print made in a different second its own file.
                string tmp = Path.Combine(Path.GetTempPath(), $"izvjestaj_{string.Join("_", naziv.Replace(" ", "_").Replace("/", "_").Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
                // Opens the page through the shell so the default browser handles it; the file
                // stays in the temp folder.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Greška štampe:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt;, quotes and apostrophes so the value can be embedded in HTML;
        /// null becomes an empty string.
        /// </summary>
        private string Esc(string? s) => System.Security.SecurityElement.Escape(s ?? "");

        /// <summary>
        /// Decides whether a cell value is a number for the export formatting and totals, and
        /// returns that number in num. It first strips a " KM" suffix, then reads a comma as a
        /// decimal point and parses with the invariant culture. So "1234,56" and a decimal 1234.56
        /// printed as either "1234,56" or "1234.56" all give 1234.56. The N2 strings written by
        /// IzvrsiUskladjenjeGK are read back by this step or by the next one.
        /// </summary>
        private static bool ParsirajBroj(object val, out decimal num)
        {
            string s = (val?.ToString() ?? "").Replace(" KM", "");
            // A string that starts with 0 followed by a digit, such as "0221", stays text, so it
            // is neither summed nor stripped of its zero. "0,50" still counts as a number because
            // a comma follows the zero. Only string values are tested.
            if (val is string && s.Length > 1 && s[0] == '0' && char.IsDigit(s[1])) { num = 0m; return false; }
            if (decimal.TryParse(s.Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out num)) return true;
            // Fallback parse in the current culture. It accepts only text that exactly equals the
            // N2 form of the result, such as "1.234,56" in a culture that groups with dots, and
            // rejects other text that the lenient parse would take.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out num) && num.ToString("N2") == s;
        }

        // Dodatni specifični upiti
        private DataTable IzvrsiKnjigaOS() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj                                          AS [Inv. broj],
                    os.Naziv                                            AS [Naziv sredstva],
                    ISNULL(g.Naziv,'—')                                 AS [Grupa],
                    CONVERT(NVARCHAR,os.DatumNabavke,104)               AS [Datum nabavke],
                    os.NabavnaVrijednost                                 AS [Nab. vrij. KM],
                    os.StopaAmortizacije                                 AS [Stopa %],
                    os.IspravkaVrijednosti                               AS [Ispravka KM],
                    os.NabavnaVrijednost - os.IspravkaVrijednosti       AS [Sadašnja KM],
                    os.KontoNabavke                                      AS [Konto nab.],
                    os.KontoIspravke                                     AS [Konto isp.],
                    ISNULL(os.Lokacija,'—')                             AS [Lokacija],
                    CASE os.Status WHEN 1 THEN 'Aktivno' WHEN 2 THEN 'Prodano'
                        WHEN 3 THEN 'Rashod' ELSE 'Otpisano' END        AS [Status]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                ORDER BY g.Sifra, os.InvBroj", null);

        /// <summary>
        /// Active assets (status 1) grouped by location. The name comes from OS_Lokacije when
        /// LokacijaID matches, otherwise from the free-text Lokacija, otherwise a dash. Grouping
        /// also by lok.ID and by the text field means that two lookup rows with the same name, or
        /// one lookup location with different free text, give separate lines.
        /// </summary>
        private DataTable IzvrsiPoLokaciji() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    ISNULL(lok.Naziv, ISNULL(os.Lokacija,'—'))          AS [Lokacija],
                    COUNT(*)                                             AS [Br. sredstava],
                    SUM(os.NabavnaVrijednost)                           AS [Ukupno nab. KM],
                    SUM(os.IspravkaVrijednosti)                         AS [Ukupno ispravka KM],
                    SUM(os.NabavnaVrijednost - os.IspravkaVrijednosti)  AS [Sadašnja KM]
                FROM OsnovnaSredstva os
                LEFT JOIN OS_Lokacije lok ON os.LokacijaID = lok.ID
                WHERE os.Status = 1
                GROUP BY lok.Naziv, os.Lokacija, lok.ID
                ORDER BY lok.Naziv, os.Lokacija", null);

        /// <summary>
        /// One line per active asset, without totals; a NULL or blank responsible person is
        /// replaced by a placeholder. Ordering uses the raw column, so NULL and blank persons sort
        /// ahead of named ones.
        /// </summary>
        private DataTable IzvrsiPoOdgLicu() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    ISNULL(NULLIF(os.OdgovornoLice,''),'— nije zaduženo')   AS [Odgovorno lice],
                    os.InvBroj                                               AS [Inv. broj],
                    os.Naziv                                                 AS [Naziv],
                    ISNULL(os.Lokacija,'—')                                  AS [Lokacija],
                    os.NabavnaVrijednost                                      AS [Nab. vrij.],
                    os.NabavnaVrijednost - os.IspravkaVrijednosti            AS [Sadašnja KM]
                FROM OsnovnaSredstva os
                WHERE os.Status = 1
                ORDER BY os.OdgovornoLice, os.InvBroj", null);

        /// <summary>
        /// Totals for active assets per pair of acquisition and correction accounts. Grouping uses
        /// the raw values, so NULL and blank accounts form separate groups that both show a dash.
        /// </summary>
        private DataTable IzvrsiPoKontima() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    ISNULL(NULLIF(os.KontoNabavke,''),'—')          AS [Konto nab.],
                    ISNULL(NULLIF(os.KontoIspravke,''),'—')         AS [Konto isp.],
                    COUNT(*)                                         AS [Br. sredstava],
                    SUM(os.NabavnaVrijednost)                       AS [Nab. vrij. KM],
                    SUM(os.IspravkaVrijednosti)                     AS [Ispravka KM],
                    SUM(os.NabavnaVrijednost-os.IspravkaVrijednosti) AS [Sadašnja KM]
                FROM OsnovnaSredstva os
                WHERE os.Status = 1
                GROUP BY os.KontoNabavke, os.KontoIspravke
                ORDER BY os.KontoNabavke", null);

        private DataTable IzvrsiNoveNabavke(int god) => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj                                      AS [Inv. broj],
                    os.Naziv                                        AS [Naziv],
                    CONVERT(NVARCHAR,os.DatumNabavke,104)           AS [Datum nabavke],
                    ISNULL(g.Naziv,'—')                             AS [Grupa],
                    os.Dobavljac                                    AS [Dobavljač],
                    os.BrojRacuna                                   AS [Br. računa],
                    os.NabavnaVrijednost                             AS [Nab. vrij. KM],
                    os.KontoNabavke                                  AS [Konto]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE YEAR(os.DatumNabavke) = @g
                ORDER BY os.DatumNabavke, os.InvBroj",
            new SqlParameter[] { new SqlParameter("@g", god) });

        /// <summary>
        /// Active assets whose cost minus correction is zero or below. An asset where either value
        /// is NULL appears neither here nor in the next report, because the comparison is unknown
        /// for NULL.
        /// </summary>
        private DataTable IzvrsiPotpunoAmort() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj, os.Naziv,
                    ISNULL(g.Naziv,'—')                             AS [Grupa],
                    CONVERT(NVARCHAR,os.DatumNabavke,104)           AS [Datum nabavke],
                    os.NabavnaVrijednost                             AS [Nab. vrij. KM],
                    os.IspravkaVrijednosti                           AS [Ispravka KM],
                    os.StopaAmortizacije                             AS [Stopa %],
                    ISNULL(os.Lokacija,'—')                         AS [Lokacija]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE os.Status = 1
                  AND (os.NabavnaVrijednost - os.IspravkaVrijednosti) <= 0
                ORDER BY os.InvBroj", null);

        /// <summary>
        /// Active assets with a positive present value, largest first. Together with the previous
        /// report this splits all active assets that have both values set.
        /// </summary>
        private DataTable IzvrsiNeamortizovana() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj, os.Naziv,
                    ISNULL(g.Naziv,'—')                             AS [Grupa],
                    os.NabavnaVrijednost                             AS [Nab. vrij. KM],
                    os.IspravkaVrijednosti                           AS [Ispravka KM],
                    os.NabavnaVrijednost - os.IspravkaVrijednosti   AS [Sadašnja KM],
                    os.StopaAmortizacije                             AS [Stopa %],
                    ISNULL(os.Lokacija,'—')                         AS [Lokacija]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE os.Status = 1
                  AND (os.NabavnaVrijednost - os.IspravkaVrijednosti) > 0
                ORDER BY (os.NabavnaVrijednost - os.IspravkaVrijednosti) DESC", null);

        /// <summary>
        /// Assets with status 2, 3 or 4, labelled Prodano, Rashodovano and, through ELSE, Otpisano
        /// for status 4. The present value is computed from the stored cost and correction.
        /// </summary>
        private DataTable IzvrsiRashodovana() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj, os.Naziv,
                    CASE os.Status WHEN 2 THEN 'Prodano' WHEN 3 THEN 'Rashodovano'
                        ELSE 'Otpisano' END                          AS [Status],
                    ISNULL(g.Naziv,'—')                             AS [Grupa],
                    os.NabavnaVrijednost                             AS [Nab. vrij. KM],
                    os.IspravkaVrijednosti                           AS [Ispravka KM],
                    os.NabavnaVrijednost - os.IspravkaVrijednosti   AS [Sadašnja u mom. rash.],
                    ISNULL(os.Lokacija,'—')                         AS [Lokacija]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE os.Status IN (2,3,4)
                ORDER BY os.Status, os.InvBroj", null);

        /// <summary>
        /// Count sheet of active assets ordered by location, with a dash for a missing one, then by
        /// inventory number. The last column is an empty string column named Potvrda inventure, to
        /// be filled in on paper.
        /// </summary>
        private DataTable IzvrsiInventurnaLista() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT
                    os.InvBroj                                      AS [Inv. broj],
                    os.Naziv                                        AS [Naziv sredstva],
                    ISNULL(g.Naziv,'—')                             AS [Grupa],
                    ISNULL(os.Lokacija,'—')                         AS [Lokacija],
                    ISNULL(os.OdgovornoLice,'—')                    AS [Odg. lice],
                    os.NabavnaVrijednost                             AS [Nab. vrij.],
                    os.NabavnaVrijednost - os.IspravkaVrijednosti   AS [Sadašnja KM],
                    ''                                              AS [Potvrda inventure]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON os.GrupaID = g.ID
                WHERE os.Status = 1
                ORDER BY ISNULL(os.Lokacija,'—'), os.InvBroj", null);


        // ─── USKLAĐENJE OS S GLAVNOM KNJIGOM ──────────────────────────────────
        private DataTable IzvrsiUskladjenjeGK()
        {
            // Compares ledger balances with the asset register per account and returns one row per
            // account with the ledger balance, register balance, difference and a status. Every
            // amount is stored as N2 text. The column names contain none of the keywords
            // Grid_CellFormatting looks for, so the screen shows that text as is, and the exports
            // recognise the amounts only through ParsirajBroj.
            var dt = new DataTable();
            // A DataColumn created without a type holds strings, which is why every value below is
            // written as text.
            dt.Columns.AddRange(new[]
            {
                new DataColumn("Konto"),
                new DataColumn("Opis konta"),
                new DataColumn("Saldo GK (KM)"),
                new DataColumn("Registar OS (KM)"),
                new DataColumn("Razlika (KM)"),
                new DataColumn("Status")
            });

            // The ledger side sums each trimmed account over every ledger line. It is limited to
            // accounts used as an acquisition or correction account on any asset, whatever that
            // asset's status. Descriptions come from Konta, matched on trimmed codes, and an
            // unmatched account gets an empty description.
            try
            {
                // Saldo GK po kontu (duguje - potražuje)
                DataTable gkDt = DatabaseManager.Instance.IzvrsiUpit(@"
                    SELECT
                        RTRIM(gk.konto)                                 AS Konto,
                        ISNULL(RTRIM(k.opis),'')                        AS OpisKonta,
                        SUM(gk.duguje) - SUM(gk.potrazuje)             AS SaldoGK
                    FROM GlavnaKnjiga gk
                    LEFT JOIN Konta k ON RTRIM(k.konto) = RTRIM(gk.konto)
                    WHERE gk.konto IN (
                        SELECT DISTINCT KontoNabavke FROM OsnovnaSredstva WHERE KontoNabavke <> ''
                        UNION
                        SELECT DISTINCT KontoIspravke FROM OsnovnaSredstva WHERE KontoIspravke <> ''
                    )
                    GROUP BY RTRIM(gk.konto), RTRIM(k.opis)
                    ORDER BY RTRIM(gk.konto)", null);

                // Saldo OS registra po kontima (nabavna + ispravka negativno)
                DataTable osDt = DatabaseManager.Instance.IzvrsiUpit(@"
                    SELECT
                        RTRIM(os.KontoNabavke)              AS Konto,
                        SUM(os.NabavnaVrijednost)           AS SaldoOS
                    FROM OsnovnaSredstva os
                    WHERE os.Status = 1 AND os.KontoNabavke <> ''
                    GROUP BY RTRIM(os.KontoNabavke)
                    UNION ALL
                    SELECT
                        RTRIM(os.KontoIspravke),
                        SUM(-os.IspravkaVrijednosti)
                    FROM OsnovnaSredstva os
                    WHERE os.Status = 1 AND os.KontoIspravke <> ''
                    GROUP BY RTRIM(os.KontoIspravke)", null);

                // Grupiši OS po kontu
                var osMap = new Dictionary<string, decimal>();
                // The register query takes only active assets. Acquisition accounts carry the
                // summed cost as a positive amount, and correction accounts the summed correction
                // as a negative one, so they compare with a ledger balance of debit minus credit.
                // UNION ALL keeps both rows when one account serves both roles, and this loop adds
                // them together under the trimmed code. A NULL sum counts as 0.
                foreach (DataRow r in osDt.Rows)
                {
                    string k = r["Konto"].ToString()!.Trim();
                    decimal v = r["SaldoOS"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SaldoOS"]);
                    if (osMap.ContainsKey(k)) osMap[k] += v; else osMap[k] = v;
                }

                // Each ledger account becomes a row; an account with no active assets gets a
                // register balance of 0. For example, ledger -4.000 against register -4.000 gives
                // a difference of 0 and Usklađeno, while ledger 9.500 against register 10.000
                // gives -500 and Razlika!.
                foreach (DataRow r in gkDt.Rows)
                {
                    string konto    = r["Konto"].ToString()!.Trim();
                    decimal gkSaldo = r["SaldoGK"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SaldoGK"]);
                    decimal osSaldo = osMap.ContainsKey(konto) ? osMap[konto] : 0m;
                    decimal razlika = gkSaldo - osSaldo;
                    // A difference below 0.01 in absolute value counts as matched, so rounding
                    // residue such as 0.004 is not flagged.
                    string status   = Math.Abs(razlika) < 0.01m ? "✅ Usklađeno" : "⚠️ Razlika!";

                    var row = dt.NewRow();
                    row["Konto"]             = konto;
                    row["Opis konta"]        = r["OpisKonta"];
                    row["Saldo GK (KM)"]     = gkSaldo.ToString("N2");
                    row["Registar OS (KM)"]  = osSaldo.ToString("N2");
                    row["Razlika (KM)"]      = razlika.ToString("N2");
                    row["Status"]            = status;
                    dt.Rows.Add(row);

                    // Removing each matched account leaves only the register accounts that never
                    // appeared in the ledger result, for the loop below.
                    osMap.Remove(konto); // ukloni dodana konta
                }

                // Konta koja su u OS ali ne u GK
                foreach (var kv in osMap)
                {
                    var row = dt.NewRow();
                    row["Konto"]             = kv.Key;
                    row["Opis konta"]        = "— nema u GK";
                    row["Saldo GK (KM)"]     = "0,00";
                    row["Registar OS (KM)"]  = kv.Value.ToString("N2");
                    // With no ledger balance, the difference is the negated register balance:
                    // register 10.000 gives -10.000.
                    row["Razlika (KM)"]      = (-kv.Value).ToString("N2");
                    row["Status"]            = "⚠️ Razlika!";
                    dt.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // A failure is reported as a single row whose Status holds the message, so the
                // grid shows the error instead of UcitajIzvjestaj's message box. Rows added before
                // the failure stay in the table.
                var row = dt.NewRow();
                row["Status"] = "Greška: " + ex.Message;
                dt.Rows.Add(row);
            }
            return dt;
        }

        private DataTable IzvrsiAmortizacijaPeriod(DateTime od, DateTime doDat)
        {
            // Reversed bounds are swapped. Both bounds and every line are reduced to the first day
            // of their month, so a range from mid-March to early May returns the posted lines for
            // March, April and May.
            if (doDat < od) { var tmp = od; od = doDat; doDat = tmp; }
            // Only lines with Proknjizeno = 1 count; DATEFROMPARTS builds each line's month start
            // from its stored year and month.
            return DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT os.InvBroj AS [Inv. broj], os.Naziv,
                       ISNULL(g.Naziv,N'—') AS [Grupa],
                       sa.Godina, sa.Mjesec,
                       sa.IznosAmortizacije AS [Amortizacija KM],
                       sa.NabavnaVrijednostNaPocetak AS [Nabavna početak KM],
                       sa.IspravkaVrijednostiNaPocetak AS [Ispravka početak KM],
                       sa.SadaSnjaVrijednostNaKraj AS [Sadašnja kraj KM],
                       ISNULL(sa.BrojTemeljnice,'') AS [Temeljnica]
                FROM StavkeAmortizacije sa
                INNER JOIN OsnovnaSredstva os ON os.ID=sa.OsnovnoSredstvoID
                LEFT JOIN GrupeOS g ON g.ID=os.GrupaID
                WHERE sa.Proknjizeno=1
                  AND DATEFROMPARTS(sa.Godina,sa.Mjesec,1) >= DATEFROMPARTS(YEAR(@od),MONTH(@od),1)
                  AND DATEFROMPARTS(sa.Godina,sa.Mjesec,1) <= DATEFROMPARTS(YEAR(@do),MONTH(@do),1)
                ORDER BY sa.Godina,sa.Mjesec,os.InvBroj",
                new SqlParameter[] { new SqlParameter("@od", od), new SqlParameter("@do", doDat) });
        }

        private DataTable IzvrsiPromjeneVrijednosti(DateTime od, DateTime doDat)
        {
            // Reversed bounds are swapped; BETWEEN includes both ends, and the bounds arrive as
            // midnight dates.
            if (doDat < od) { var tmp = od; od = doDat; doDat = tmp; }
            // A NULL KnjizenoUGK counts as not posted and shows NE.
            return DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT CONVERT(NVARCHAR,sr.DatumRevalorizacije,104) AS [Datum],
                       os.InvBroj AS [Inv. broj], os.Naziv,
                       sr.StariIznos AS [Stara vrijednost KM],
                       sr.KoeficijentRevalorizacije AS [Koeficijent],
                       sr.NoviIznos AS [Nova vrijednost KM],
                       sr.RazlikaRevalorizacije AS [Razlika KM],
                       ISNULL(sr.BrojTemeljnice,'') AS [Temeljnica],
                       CASE WHEN ISNULL(sr.KnjizenoUGK,0)=1 THEN N'DA' ELSE N'NE' END AS [GK],
                       ISNULL(sr.Napomena,'') AS [Napomena]
                FROM StavkeRevalorizacije sr
                INNER JOIN OsnovnaSredstva os ON os.ID=sr.OsnovnoSredstvoID
                WHERE sr.DatumRevalorizacije BETWEEN @od AND @do
                ORDER BY sr.DatumRevalorizacije, os.InvBroj",
                new SqlParameter[] { new SqlParameter("@od", od), new SqlParameter("@do", doDat) });
        }

        private DataTable IzvrsiRashodProdajaPeriod(DateTime od, DateTime doDat)
        {
            // Reversed bounds are swapped; disposals are filtered with BETWEEN, so both ends are
            // included.
            if (doDat < od) { var tmp = od; od = doDat; doDat = tmp; }
            // NacinRashoda 1 shows as Prodaja, 2 as Rashod and anything else as Otpis. Profit or
            // loss is sale price minus remaining value, so 500 against 300 gives 200, and NULL in
            // either gives NULL.
            return DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT CONVERT(NVARCHAR,r.DatumRashoda,104) AS [Datum],
                       os.InvBroj AS [Inv. broj], os.Naziv,
                       CASE r.NacinRashoda WHEN 1 THEN N'Prodaja' WHEN 2 THEN N'Rashod' ELSE N'Otpis' END AS [Način],
                       os.NabavnaVrijednost AS [Nabavna KM],
                       os.IspravkaVrijednosti AS [Ispravka KM],
                       r.OstatakVrijednosti AS [Ostatak vrijednosti KM],
                       r.ProdajnaCijena AS [Prodajna cijena KM],
                       (r.ProdajnaCijena-r.OstatakVrijednosti) AS [Dobit/Gubitak KM],
                       ISNULL(r.BrojTemeljnice,'') AS [Temeljnica],
                       CASE WHEN ISNULL(r.KnjizenoUGK,0)=1 THEN N'DA' ELSE N'NE' END AS [GK],
                       ISNULL(r.Napomena,'') AS [Napomena]
                FROM RashodSredstava r
                INNER JOIN OsnovnaSredstva os ON os.ID=r.OsnovnoSredstvoID
                WHERE r.DatumRashoda BETWEEN @od AND @do
                ORDER BY r.DatumRashoda, os.InvBroj",
                new SqlParameter[] { new SqlParameter("@od", od), new SqlParameter("@do", doDat) });
        }

        /// <summary>
        /// Lists assets that fail at least one consistency check. The WHERE clause repeats every
        /// CASE condition, so assets with no problem are left out. CASE stops at the first matching
        /// condition, so an asset with several problems shows only the first in the list; a missing
        /// group hides a missing account. Group, account and correction checks apply to every
        /// status, the rest only to active assets. An account counts as missing when it is NULL or
        /// only spaces. The depreciation and correction accounts are required only when the rate is
        /// above 0.
        /// </summary>
        private DataTable IzvrsiKontrolaOS() => DatabaseManager.Instance.IzvrsiUpit(@"
                SELECT os.InvBroj AS [Inv. broj], os.Naziv,
                       CASE
                         WHEN os.GrupaID IS NULL THEN N'Nedostaje grupa'
                         WHEN NULLIF(LTRIM(RTRIM(os.KontoNabavke)),'') IS NULL THEN N'Nedostaje konto nabavke'
                         WHEN os.StopaAmortizacije>0 AND NULLIF(LTRIM(RTRIM(os.KontoAmortizacije)),'') IS NULL THEN N'Nedostaje konto amortizacije'
                         WHEN os.StopaAmortizacije>0 AND NULLIF(LTRIM(RTRIM(os.KontoIspravke)),'') IS NULL THEN N'Nedostaje konto ispravke'
                         WHEN os.IspravkaVrijednosti < 0 THEN N'Ispravka je negativna'
                         WHEN os.IspravkaVrijednosti > os.NabavnaVrijednost THEN N'Ispravka veća od nabavne vrijednosti'
                         WHEN os.NabavnaVrijednost-os.IspravkaVrijednosti < 0 THEN N'Sadašnja vrijednost je negativna'
                         WHEN os.Status=1 AND os.StopaAmortizacije=0 AND ISNULL(g.DefaultStopa,0)>0 THEN N'Stopa amortizacije je 0'
                         WHEN os.Status=1 AND NULLIF(LTRIM(RTRIM(ISNULL(os.Lokacija,''))),'') IS NULL AND os.LokacijaID IS NULL THEN N'Nedostaje lokacija'
                         WHEN os.Status=1 AND NULLIF(LTRIM(RTRIM(ISNULL(os.OdgovornoLice,''))),'') IS NULL THEN N'Nedostaje odgovorno lice'
                         WHEN os.Status=1 AND os.NabavnaVrijednost-os.IspravkaVrijednosti=0 THEN N'Aktivno sredstvo je potpuno amortizovano'
                         ELSE N'OK'
                       END AS [Kontrola],
                       os.NabavnaVrijednost AS [Nabavna KM],
                       os.IspravkaVrijednosti AS [Ispravka KM],
                       os.NabavnaVrijednost-os.IspravkaVrijednosti AS [Sadašnja KM],
                       os.StopaAmortizacije AS [Stopa %],
                       ISNULL(g.Naziv,N'—') AS [Grupa],
                       ISNULL(os.Lokacija,N'—') AS [Lokacija],
                       ISNULL(os.OdgovornoLice,N'—') AS [Odgovorno lice]
                FROM OsnovnaSredstva os
                LEFT JOIN GrupeOS g ON g.ID=os.GrupaID
                WHERE os.GrupaID IS NULL
                   OR NULLIF(LTRIM(RTRIM(os.KontoNabavke)),'') IS NULL
                   OR (os.StopaAmortizacije>0 AND NULLIF(LTRIM(RTRIM(os.KontoAmortizacije)),'') IS NULL)
                   OR (os.StopaAmortizacije>0 AND NULLIF(LTRIM(RTRIM(os.KontoIspravke)),'') IS NULL)
                   OR os.IspravkaVrijednosti < 0
                   OR os.IspravkaVrijednosti > os.NabavnaVrijednost
                   OR os.NabavnaVrijednost-os.IspravkaVrijednosti < 0
                   OR (os.Status=1 AND os.StopaAmortizacije=0 AND ISNULL(g.DefaultStopa,0)>0)
                   OR (os.Status=1 AND NULLIF(LTRIM(RTRIM(ISNULL(os.Lokacija,''))),'') IS NULL AND os.LokacijaID IS NULL)
                   OR (os.Status=1 AND NULLIF(LTRIM(RTRIM(ISNULL(os.OdgovornoLice,''))),'') IS NULL)
                   OR (os.Status=1 AND os.NabavnaVrijednost-os.IspravkaVrijednosti=0)
                ORDER BY os.InvBroj", null);
    }
}
