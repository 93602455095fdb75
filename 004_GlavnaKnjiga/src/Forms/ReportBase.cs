/*
 * Provides a WinForms report window that subclasses fill with a DataTable. The constructor builds
 * a toolbar, a filter panel, a grid and a status bar, and wires Load, the refresh button and F5 to
 * the virtual UcitajPodatke. A subclass overrides UcitajPodatke to fetch data and pass it to
 * PrikaziUGrid, which stores the table in _podaci and the title in _naslov, then binds and formats
 * the grid and updates the status bar. The Excel, PDF, preview and print actions read _podaci,
 * _naslov and the virtual DajFilterInfo at click time, so they act on whatever was shown last.
 * StampajGrid renders _podaci as paged landscape pages in a preview dialog.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // ═══════════════════════════════════════════════════════
    //  BAZNA KLASA ZA SVE IZVJEŠTAJE
    // ═══════════════════════════════════════════════════════
    public class ReportBase : Form
    {
        protected ToolStrip toolStrip;
        protected Panel pnlFilter;
        protected DataGridView grid;
        protected StatusStrip statusBar;
        protected ToolStripStatusLabel lblStatus;
        protected ToolStripStatusLabel lblBrojRedova;
        /// <summary>
        /// Stays null until the first PrikaziUGrid call; the export and print handlers pass it
        /// along as it is at that moment.
        /// </summary>
        protected DataTable _podaci;
        protected string   _naslov = "Izvještaj";

        public ReportBase()
        {
            InicijalizirajKomponente();
            // KeyPreview lets the form see key presses before the focused grid does, so the
            // shortcuts in ReportBase_KeyDown work wherever focus is.
            KeyPreview = true;
            KeyDown   += ReportBase_KeyDown;
        }

        private void InicijalizirajKomponente()
        {
            MinimumSize     = new Size(900, 600);
            Size            = new Size(1200, 700);
            StartPosition   = FormStartPosition.CenterScreen;
            WindowState     = FormWindowState.Maximized;
            Font            = new Font("Segoe UI", 9f);
            BackColor       = Color.FromArgb(245, 247, 250);

            // ── Toolbar ──
            toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.White,
                Padding   = new Padding(4, 2, 4, 2),
                RenderMode= ToolStripRenderMode.System
            };

            // DodajBtn appends each button to toolStrip as it is created, so the call order here
            // is the left-to-right toolbar order. The separator added next therefore sits between
            // Stampaj and Zatvori.
            var btnRefresh = DodajBtn("⟳  Osvježi",  Color.FromArgb(24, 95, 165), Color.White);
            var btnExcel   = DodajBtn("⊞  Excel",    Color.FromArgb(33, 115, 70),  Color.White);
            var btnPdf     = DodajBtn("⊟  PDF",      Color.FromArgb(163, 45, 45),  Color.White);
            var btnPregled = DodajBtn("Pregled",     Color.FromArgb(70, 95, 135),  Color.White);
            var btnStampaj = DodajBtn("Stampaj",     Color.FromArgb(80, 80, 80),   Color.White);
            toolStrip.Items.Add(new ToolStripSeparator());
            var btnClose   = DodajBtn("✕  Zatvori",  Color.FromArgb(220, 53, 69),  Color.White);

            // Each handler reads _podaci, _naslov and DajFilterInfo() when clicked, not when
            // wired, so later PrikaziUGrid calls and changed filters are picked up.
            btnRefresh.Click += (s, e) => UcitajPodatke();
            btnExcel.Click   += (s, e) => ExportHelper.ExportujExcel(_podaci, _naslov, DajFilterInfo());
            btnPdf.Click     += (s, e) => ExportHelper.ExportujPDF(_podaci, _naslov, DajFilterInfo());
            btnPregled.Click += (s, e) => ReportPrintHelper.Pregled(_podaci, _naslov, DajFilterInfo(), this);
            btnStampaj.Click += (s, e) => ReportPrintHelper.Stampaj(_podaci, _naslov, DajFilterInfo(), this);
            btnClose.Click   += (s, e) => Close();

            // ── Filter panel (Top) ──
            pnlFilter = new Panel
            {
                Dock    = DockStyle.Top,
                Height  = 58,
                BackColor = Color.White,
                Padding = new Padding(8, 8, 8, 4)
            };
            // Draws a one-pixel line along the bottom edge of the filter panel to separate it from
            // the grid; it is redrawn on every repaint.
            pnlFilter.Paint += (s, e) =>
            {
                var pen = new Pen(Color.FromArgb(220, 225, 235));
                e.Graphics.DrawLine(pen, 0, pnlFilter.Height - 1, pnlFilter.Width, pnlFilter.Height - 1);
            };

            // ── Grid ──
            grid = new DataGridView
            {
                Dock                  = DockStyle.Fill,
                ReadOnly              = true,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible     = false,
                BorderStyle           = BorderStyle.None,
                BackgroundColor       = Color.White,
                GridColor             = Color.FromArgb(230, 234, 240),
                ColumnHeadersHeight   = 28,
                RowTemplate           = { Height = 22 },
                Font                  = new Font("Segoe UI", 8.5f),
                CellBorderStyle       = DataGridViewCellBorderStyle.SingleHorizontal
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor  = Color.FromArgb(24, 95, 165),
                ForeColor  = Color.White,
                Font       = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Alignment  = DataGridViewContentAlignment.MiddleLeft,
                SelectionBackColor = Color.FromArgb(24, 95, 165),
                SelectionForeColor = Color.White
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font                = grid.Font,
                BackColor           = Color.White,
                ForeColor           = Color.FromArgb(30, 30, 30),
                SelectionBackColor  = Color.FromArgb(214, 229, 248),
                SelectionForeColor  = Color.FromArgb(10, 40, 80),
                Padding             = new Padding(4, 0, 4, 0)
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor          = Color.FromArgb(246, 249, 253),
                SelectionBackColor = Color.FromArgb(214, 229, 248),
                SelectionForeColor = Color.FromArgb(10, 40, 80)
            };
            // Header visual styles must be off, otherwise the system theme draws the headers and
            // the colors in ColumnHeadersDefaultCellStyle are ignored.
            grid.EnableHeadersVisualStyles = false;

            // ── Status bar ──
            statusBar = new StatusStrip { BackColor = Color.White };
            lblStatus      = new ToolStripStatusLabel("Spreman");
            // Spring makes this label take the remaining status bar width, which with right
            // alignment pushes the row count to the right end.
            lblBrojRedova  = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            statusBar.Items.Add(lblStatus);
            statusBar.Items.Add(lblBrojRedova);

            // ── Add controls (redoslijed bitan: Fill ide u sredinu) ──
            var pnlGridWrapper = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            // The grid sits inside a wrapper panel so the wrapper's Padding of 8 leaves a margin
            // around it.
            pnlGridWrapper.Controls.Add(grid);
            // Docking is laid out from the last added control back to the first. So statusBar
            // takes the bottom edge, toolStrip the top, pnlFilter the strip under the toolbar, and
            // the wrapper fills what is left.
            Controls.Add(pnlGridWrapper);
            Controls.Add(pnlFilter);
            Controls.Add(toolStrip);
            Controls.Add(statusBar);

            // Loading waits for Load instead of running in the constructor, so the virtual
            // UcitajPodatke runs after the subclass constructor has set up its own fields and
            // filter controls.
            Load += (s, e) => UcitajPodatke();
        }

        private void ReportBase_KeyDown(object sender, KeyEventArgs e)
        {
            // SuppressKeyPress stops the key from also reaching the focused control. F5 reloads,
            // Ctrl+E exports to Excel and Ctrl+P opens ReportPrintHelper's preview, matching the
            // toolbar buttons.
            if (e.KeyCode == Keys.F5)                         { e.SuppressKeyPress = true; UcitajPodatke(); }
            else if (e.Control && e.KeyCode == Keys.E)        { e.SuppressKeyPress = true; ExportHelper.ExportujExcel(_podaci, _naslov, DajFilterInfo()); }
            else if (e.Control && e.KeyCode == Keys.P)        { e.SuppressKeyPress = true; ReportPrintHelper.Pregled(_podaci, _naslov, DajFilterInfo(), this); }
        }

        /// <summary>
        /// Creates a text-only button with the given back and fore colors, appends it to toolStrip
        /// and returns it so the caller can attach a Click handler.
        /// </summary>
        private ToolStripButton DodajBtn(string tekst, Color pozadina, Color boja)
        {
            var btn = new ToolStripButton(tekst)
            {
                BackColor  = pozadina,
                ForeColor  = boja,
                Padding    = new Padding(8, 2, 8, 2),
                Margin     = new Padding(2, 2, 2, 2),
                AutoSize   = true,
                DisplayStyle = ToolStripItemDisplayStyle.Text
            };
            toolStrip.Items.Add(btn);
            return btn;
        }

        // Override u podklasama
        protected virtual void UcitajPodatke() { }
        /// <summary>
        /// Both hooks are no-ops in the base: without an override UcitajPodatke shows nothing and
        /// DajFilterInfo returns an empty array, so exports and prints carry no filter lines.
        /// </summary>
        protected virtual string[] DajFilterInfo() => Array.Empty<string>();

        // ── Prikaz rezultata u grid ──
        protected void PrikaziUGrid(DataTable dt, string naslov)
        {
            // Stored before binding so the toolbar actions and StampajGrid work on exactly the
            // table now on screen; the title also becomes the window caption.
            _podaci  = dt;
            _naslov  = naslov;
            Text     = naslov;

            // Clearing DataSource first forces a full rebind, so the grid regenerates its columns
            // from dt even when the same table instance is passed again.
            grid.DataSource = null;
            grid.DataSource = dt;

            // Formatiranje
            int[] summaryRows = dt.ExtendedProperties["SummaryRowIndices"] as int[];
            if (summaryRows != null)
                foreach (int idx in summaryRows)
                {
                    grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(220, 234, 248);
                    grid.Rows[idx].DefaultCellStyle.Font      = new Font(grid.Font, FontStyle.Bold);
                }

            // Širine kolona
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.HeaderText = col.HeaderText;
                // Every column starts at 120 pixels with a minimum of 60, and the first matching
                // branch below overrides that. Type is checked before name, so a decimal column
                // named "KontoIznos" is formatted as a number. The ?. lets a grid column with no
                // matching table column fall through to the name checks.
                col.MinimumWidth = 60;
                col.Width        = 120;
                // Sorting is switched off whenever "HasGrandTotal" holds any bool, false included,
                // so header clicks cannot move summary or total rows; without that property every
                // column sorts automatically.
                col.SortMode     = (dt.ExtendedProperties["HasGrandTotal"] is bool)
                                   ? DataGridViewColumnSortMode.NotSortable
                                   : DataGridViewColumnSortMode.Automatic;

                // Poravnanje i format numeričkih kolona
                if (dt.Columns[col.Name]?.DataType == typeof(decimal))
                {
                    // Decimals show two places with group separators (1234.5 shows as 1,234.50 in
                    // an en-US culture) and are right-aligned in both cells and header.
                    col.DefaultCellStyle.Format = "N2";
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.Width = 110;
                }
                else if (dt.Columns[col.Name]?.DataType == typeof(DateTime))
                {
                    // Dates show day, month and four-digit year without a time part, in a narrower
                    // 90-pixel column.
                    col.DefaultCellStyle.Format = "dd.MM.yyyy";
                    col.Width = 90;
                }
                else if (col.Name.ToLower().Contains("konto"))
                {
                    // Name matching here is case-insensitive through ToLower; account-like columns
                    // get a fixed-width font so their digits line up.
                    col.DefaultCellStyle.Font = new Font("Consolas", 8.5f);
                    col.Width = 80;
                }
                else if (col.Name.ToLower().Contains("naziv") || col.Name.ToLower().Contains("opis") || col.Name.ToLower().Contains("komitent"))
                {
                    col.Width = 200;
                }
            }

            // Negativne brojeve u crveno
            grid.CellFormatting -= ObojiNegativne;
            grid.CellFormatting += ObojiNegativne;

            int brojRedova = dt.Rows.Count;
            // N0 formats the count with the current culture's group separators and no decimals; an
            // empty table sets the status to "Nema podataka".
            lblBrojRedova.Text = $"Redova: {brojRedova:N0}";
            lblStatus.Text     = brojRedova > 0 ? $"{naslov} · učitano" : "Nema podataka";
        }

        /// <summary>
        /// Only boxed decimal values below zero are recolored; integers, doubles and numbers stored
        /// as text keep the default color. The color is set on each formatting pass, so a cell that
        /// stops being negative falls back to its normal style.
        /// </summary>
        private void ObojiNegativne(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.Value is decimal d && d < 0)
                e.CellStyle.ForeColor = Color.FromArgb(163, 45, 45);
        }

        /// <summary>
        /// Refuses to run on a null or empty table. Otherwise it builds a landscape PrintDocument
        /// whose PrintPage handler draws as many rows as fit and resumes on the next page, then
        /// shows it in a preview dialog. Any exception during setup or preview ends in a message
        /// box instead of propagating.
        /// </summary>
        private void StampajGrid()
        {
            if (_podaci == null || _podaci.Rows.Count == 0)
            {
                MessageBox.Show("Nema podataka za štampu."); return;
            }
            try
            {
                var pd = new PrintDocument();
                pd.DefaultPageSettings.Landscape   = true;
                // PaperSize dimensions are in hundredths of an inch, so 827 x 1169 is A4 portrait.
                // Landscape swaps them, and the drawing code keeps its 1060 page width inside the
                // 1169 landscape width.
                pd.DefaultPageSettings.PaperSize   = new PaperSize("A4", 827, 1169);
                var filterInfo = DajFilterInfo();
                // printRow lives outside the handler so it carries the next unprinted row from one
                // PrintPage call to the next. BeginPrint resets it, so each new rendering of the
                // document, such as printing from the preview, restarts at the first row.
                int printRow = 0;
                pd.BeginPrint += (s1, e1) => printRow = 0;
                pd.PrintPage += (s2, e2) =>
                {
                    var g = e2.Graphics;
                    // Coordinates are in hundredths of an inch; y moves down the page as each
                    // block is drawn, starting over on each page.
                    float x = 25, y = 18;
                    float pgW = 1060; // landscape A4
                    float rowH = 14f;

                    var fontTitle  = new Font("Segoe UI", 10f, FontStyle.Bold);
                    var fontSub    = new Font("Segoe UI", 7.5f);
                    var fontHeader = new Font("Segoe UI", 8f, FontStyle.Bold);
                    var fontData   = new Font("Segoe UI", 8f);
                    var fontSmall  = new Font("Consolas", 7.5f);
                    var fontBold   = new Font("Consolas", 8f, FontStyle.Bold);

                    // Title
                    g.DrawString(_naslov, fontTitle, Brushes.Black, x, y); y += 16;
                    // Blank filter lines are skipped so they leave no gap under the title; the
                    // title block is repeated on every page.
                    foreach (var fi in filterInfo)
                        if (!string.IsNullOrWhiteSpace(fi))
                        { g.DrawString(fi, fontSub, Brushes.DimGray, x, y); y += 13; }
                    y += 4;
                    g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1.5f), x, y, pgW, y); y += 5;

                    // Kolone — izračunaj širine
                    int colCount = _podaci.Columns.Count;
                    var colW = new float[colCount];
                    float totalW = (pgW - x);
                    // Base widths come from the first matching rule: decimal 90, a name containing
                    // "Konto" 70, "Naziv", "Opis" or "Komitent" 180, DateTime 75, anything else
                    // 90. Unlike the grid, these name checks are case-sensitive.
                    for (int i = 0; i < colCount; i++)
                    {
                        var col = _podaci.Columns[i];
                        if (col.DataType == typeof(decimal))     colW[i] = 90;
                        else if (col.ColumnName.Contains("Konto")) colW[i] = 70;
                        else if (col.ColumnName.Contains("Naziv") || col.ColumnName.Contains("Opis") || col.ColumnName.Contains("Komitent")) colW[i] = 180;
                        else if (col.DataType == typeof(DateTime)) colW[i] = 75;
                        else colW[i] = 90;
                    }
                    // Widths are scaled to fill the printable width exactly. Konto, Naziv and two
                    // decimal columns give 70+180+90+90 = 430; totalW = 1060-25 = 1035, scale ≈
                    // 2.407, widths ≈ 168.5, 433.3, 216.7 and 216.7.
                    float scale = totalW / colW.Sum();
                    for (int i = 0; i < colCount; i++) colW[i] *= scale;

                    // X pozicije
                    var colX = new float[colCount]; colX[0] = x;
                    // Each column starts where the previous one ends, so the x positions are
                    // running sums of the scaled widths from the left margin.
                    for (int i = 1; i < colCount; i++) colX[i] = colX[i-1] + colW[i-1];

                    // Header red
                    g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), x, y, pgW - x, 16);
                    for (int i = 0; i < colCount; i++)
                        g.DrawString(_podaci.Columns[i].ColumnName, fontHeader, Brushes.White, colX[i] + 2, y + 3);
                    y += 17;

                    // Podatci
                    int rowCount = _podaci.Rows.Count;
                    var ukupno  = new decimal[colCount];
                    bool[] isNum = new bool[colCount];
                    for (int i = 0; i < colCount; i++)
                        isNum[i] = _podaci.Columns[i].DataType == typeof(decimal);

                    // Rows are drawn until y passes 695. Then HasMorePages requests another page
                    // and the loop stops with printRow pointing at the first row not yet printed.
                    while (printRow < rowCount)
                    {
                        if (y > 695) { e2.HasMorePages = true; break; }

                        var row = _podaci.Rows[printRow];

                        // Alternativna boja
                        if (printRow % 2 == 1)
                            g.FillRectangle(new SolidBrush(Color.FromArgb(245, 248, 253)), x, y, pgW - x, 14);

                        for (int i = 0; i < colCount && i < colCount; i++)
                        {
                            string val = "";
                            object cellVal = row[i];
                            if (cellVal == DBNull.Value || cellVal == null) val = "";
                            else if (cellVal is decimal dv) { val = dv.ToString("N2"); ukupno[i] += dv; }
                            else if (cellVal is DateTime dtv) val = dtv.ToString("dd.MM.yyyy");
                            else val = cellVal.ToString();

                            // Long non-numeric text is cut: a 35-character value becomes its first
                            // 28 characters plus "..", 30 in total. Numbers are never cut.
                            if (val.Length > 30 && !isNum[i]) val = val.Substring(0, 28) + "..";
                            var fnt = isNum[i] ? fontSmall : fontData;
                            var br  = Brushes.Black;
                            if (isNum[i] && cellVal is decimal dv2 && dv2 < 0)
                                br = new SolidBrush(Color.FromArgb(163, 45, 45));

                            // Numbers are right-aligned by measuring the text and placing it 3
                            // units before the column's right edge; other values start 2 units
                            // after its left edge.
                            if (isNum[i])
                            {
                                var sz = g.MeasureString(val, fnt);
                                g.DrawString(val, fnt, br, colX[i] + colW[i] - sz.Width - 3, y);
                            }
                            else
                                g.DrawString(val, fnt, br, colX[i] + 2, y);
                        }
                        y += rowH;
                        printRow++;
                    }

                    // The totals row and footer are drawn only on the last page, once every row
                    // has been printed.
                    if (!e2.HasMorePages)
                    {
                        // Totali
                        g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1f), x, y + 2, pgW, y + 2);
                        y += 8;
                        // Prikaži samo ako ima numeric kolone
                        if (isNum.Any(n => n))
                        {
                            // Totals are summed over all table rows, not only those on this page,
                            // using Convert.ToDecimal and skipping DBNull cells.
                            var totals = new decimal[colCount];
                            foreach (DataRow dr in _podaci.Rows)
                                for (int i = 0; i < colCount; i++)
                                    if (isNum[i] && dr[i] != DBNull.Value)
                                        totals[i] += Convert.ToDecimal(dr[i]);
                            g.DrawString("UKUPNO:", fontBold, new SolidBrush(Color.FromArgb(24, 95, 165)), x, y);
                            for (int i = 0; i < colCount; i++)
                            {
                                if (!isNum[i]) continue;
                                string tot = totals[i].ToString("N2");
                                var sz = g.MeasureString(tot, fontBold);
                                g.DrawString(tot, fontBold, new SolidBrush(Color.FromArgb(24, 95, 165)), colX[i] + colW[i] - sz.Width - 3, y);
                            }
                        }
                        y += 20;
                        g.DrawLine(new Pen(Color.FromArgb(210, 215, 225), 0.5f), x, y, pgW, y);
                        // Footer shows the current time as dd.MM.yyyy HH:mm and the total row
                        // count of the table.
                        g.DrawString($"Generisano: {DateTime.Now:dd.MM.yyyy HH:mm}   Redova: {_podaci.Rows.Count:N0}", fontSub, Brushes.Gray, x, y + 3);
                    }

                    // The fonts are created at the start of each page and disposed at its end, so
                    // every PrintPage call uses its own set.
                    fontTitle.Dispose(); fontSub.Dispose(); fontHeader.Dispose();
                    fontData.Dispose();  fontSmall.Dispose(); fontBold.Dispose();
                };

                var prev = new PrintPreviewDialog
                {
                    Document      = pd,
                    WindowState   = FormWindowState.Maximized,
                    Text          = "Print Preview — " + _naslov
                };
                // The preview is modal and owned by this form; it renders the pages by invoking
                // the PrintPage handler above.
                prev.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška print preview:\n" + ex.Message);
            }
        }

        /// <summary>
        /// For subclasses to call from their error handling. It marks the status label and shows
        /// the exception message in a modal error box; it neither logs nor rethrows.
        /// </summary>
        protected void PrikaziGresku(Exception ex)
        {
            lblStatus.Text = "Greška!";
            MessageBox.Show($"Greška pri učitavanju podataka:\n\n{ex.Message}", "Greška",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
