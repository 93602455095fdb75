/*
 * Shows the ledger orders of types KOMP, CES and ASIG dated within a chosen range in an upper
 * grid, and the ledger entries of the selected order in a lower grid. Each change to the type or a
 * date reloads the orders. Rebinding that grid raises SelectionChanged, which reloads the entries
 * and records the selected order number. Printing and print preview use three pieces of shared
 * state: the order table, the entry table and that order number. They draw a one-order A4
 * document, and a row counter carried between PrintPage calls splits long entry lists over several
 * pages. Excel export writes the order list only.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Pregled kompenzacija, cesija i asignacija — A4 portrait.
    /// Štampa: odabrani nalog sa stavkama.
    /// </summary>
    public class FrmKompenzacijePregled : Form
    {
        /// <summary>
        /// The upper grid is bound to _dtNalozi and the lower grid to _dtStavke. Selecting a row in
        /// the upper one drives what the lower one shows.
        /// </summary>
        private DataGridView gridNalozi, gridStavke;
        private DateTimePicker dtpOd, dtpDo;
        private ComboBox cmbTipDok;
        private Label lblStatus;
        /// <summary>
        /// Both tables are replaced on every reload. The print routine reads them as they are at
        /// print time: the header from _dtNalozi and the rows from _dtStavke.
        /// </summary>
        private DataTable _dtNalozi, _dtStavke;
        /// <summary>
        /// Starts at -1 so printing and preview refuse to run until a row has been selected. It is
        /// set only when the selected row's number converts to an int.
        /// </summary>
        private int _aktBrNal = -1;

        /// <summary>
        /// Builds the controls before loading, because UcitajNaloge reads the filter controls and
        /// binds the grids that Izgradi creates.
        /// </summary>
        public FrmKompenzacijePregled()
        {
            this.Text = "Pregled kompenzacija, cesija i asignacija";
            Size = new Size(1200, 820);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            this.Font = new Font("Segoe UI", 9f);
            this.BackColor = Color.FromArgb(245, 247, 250);
            // The icon is cosmetic, so any failure while setting it is swallowed and the form
            // still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
            UcitajNaloge();
        }

        /// <summary>
        /// Creates the toolbar, the filter strip, the status bar and the two stacked grids. It
        /// wires every filter control to reload the orders, and the order grid's selection to
        /// reload the entries.
        /// </summary>
        private void Izgradi()
        {
            var tsDugmad = new ToolStrip
            {
                BackColor = Color.White,
                GripStyle = ToolStripGripStyle.Hidden,
                Padding   = new Padding(5),
                RenderMode = ToolStripRenderMode.System
            };
            // TsBtn adds each button to the strip and returns it, so the Click handler can be
            // attached on the same line.
            TsBtn(tsDugmad, "⟳  Osvježi",         Color.FromArgb(24,  95, 165)).Click += (s, e) => UcitajNaloge();
            TsBtn(tsDugmad, "⎙  Štampaj",         Color.FromArgb(80,  80,  80)).Click  += (s, e) => Stampaj();
            TsBtn(tsDugmad, "📄  Print Preview",  Color.FromArgb(60, 100, 160)).Click += (s, e) => PrintPreview();
            TsBtn(tsDugmad, "📊  Export Excel",   Color.FromArgb(0,  128,  0)).Click   += (s, e) => ExportExcel();
            tsDugmad.Items.Add(new ToolStripSeparator());
            TsBtn(tsDugmad, "⊠  Zatvori",         Color.FromArgb(60,  60,  60)).Click  += (s, e) => Close();

            var pnlFil = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.White,
                                      Padding = new Padding(8, 8, 8, 4) };
            // Draws a one-pixel separator along the bottom edge of the filter panel.
            pnlFil.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)), 0, pnlFil.Height - 1,
                                             pnlFil.Width, pnlFil.Height - 1);

            var flowFil = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                                                WrapContents = false, AutoSize = true };

            flowFil.Controls.Add(FL("Tip dokumenta:"));
            cmbTipDok = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // The list position, not the text, picks the filter: index 0 means all three types,
            // and indexes 1 to 3 map to KOMP, CES and ASIG in UcitajNaloge.
            cmbTipDok.Items.AddRange(new object[] { "Sve (KOMP+CES+ASIG)", "KOMP — Kompenzacija",
                                                    "CES — Cesija", "ASIG — Asignacija" });
            // Set before the SelectedIndexChanged handler is attached, so this initial selection
            // does not trigger an extra reload.
            cmbTipDok.SelectedIndex = 0;
            cmbTipDok.SelectedIndexChanged += (s, e) => UcitajNaloge();
            flowFil.Controls.Add(cmbTipDok);

            // An empty 16-pixel panel acts as a spacer between the type combo and the date
            // pickers.
            flowFil.Controls.Add(new Panel { Width = 16, Height = 1 });
            flowFil.Controls.Add(FL("Od:"));
            // The starting range comes from the database manager's current period. The value is
            // assigned before the ValueChanged handler exists, so no reload happens here.
            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100,
                                         Value = DatabaseManager.Instance.PeriodOd() };
            dtpOd.ValueChanged += (s, e) => UcitajNaloge();
            flowFil.Controls.Add(dtpOd);

            flowFil.Controls.Add(FL("  Do:"));
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 100,
                                         Value = DatabaseManager.Instance.PeriodDo() };
            dtpDo.ValueChanged += (s, e) => UcitajNaloge();
            flowFil.Controls.Add(dtpDo);

            pnlFil.Controls.Add(flowFil);

            // Statusna traka na DNU
            var pnlStatus = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 24,
                BackColor = Color.FromArgb(24, 95, 165),
                Padding   = new Padding(8, 3, 8, 0)
            };
            lblStatus = new Label
            {
                Dock      = DockStyle.Fill,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft
            };
            pnlStatus.Controls.Add(lblStatus);

            // ─── Glavni split GORE-DOLJE ───────────────
            var splitV = new SplitContainer
            {
                Dock             = DockStyle.Fill,
                Orientation      = Orientation.Horizontal,
                SplitterWidth    = 6,
                BackColor        = Color.FromArgb(200, 210, 225),
                SplitterDistance = 250
            };

            // GORE: Nalozi
            var pnlHdrN = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.FromArgb(50, 65, 90) };
            pnlHdrN.Controls.Add(new Label { Text = "  Nalozi kompenzacija / cesija",
                Dock = DockStyle.Left, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), AutoSize = true });
            gridNalozi = Grid(22);
            // Rebinding the order grid moves the current row, so this handler also runs after
            // every UcitajNaloge and keeps the entry grid in step with the order list.
            gridNalozi.SelectionChanged += (s, e) => UcitajStavke();
            splitV.Panel1.Controls.Add(gridNalozi);
            splitV.Panel1.Controls.Add(pnlHdrN);

            // DOLE: Stavke
            var pnlHdrS = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.FromArgb(50, 65, 90) };
            pnlHdrS.Controls.Add(new Label { Text = "  Stavke naloga (knjižne stavke GK)",
                Dock = DockStyle.Left, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), AutoSize = true });
            gridStavke = Grid(22);
            splitV.Panel2.Controls.Add(gridStavke);
            splitV.Panel2.Controls.Add(pnlHdrS);

            // WinForms docks controls in reverse order of addition. The Fill split is added first
            // so it gets what remains after the edges, and the toolbar is added last so it sits
            // above the filter panel.
            this.Controls.Add(splitV);
            this.Controls.Add(pnlStatus);   // Dock=Bottom — mora biti PRIJE pnlFil
            this.Controls.Add(pnlFil);       // Dock=Top
            this.Controls.Add(tsDugmad);     // Dock=Top — mora biti posljednji
        }

        // ─────────────────────────────────────────────────
        //  UČITAVANJE
        // ─────────────────────────────────────────────────
        private void UcitajNaloge()
        {
            // Index 0, or any unexpected index, yields an empty filter, which selects the
            // all-types branch below.
            string tipFilter = cmbTipDok.SelectedIndex switch
            {
                1 => "KOMP",
                2 => "CES",
                3 => "ASIG",
                _ => ""
            };

            try
            {
                // Only one of these two fixed strings is ever put into the SQL text. The type
                // value itself is passed as the @tip parameter, which is added only when this
                // branch uses it.
                string tipWhere = string.IsNullOrEmpty(tipFilter)
                    ? "AND n.TIPNAL IN ('KOMP','CES','ASIG')"
                    : "AND n.TIPNAL = @tip";

                var prms = new List<SqlParameter>
                {
                    new SqlParameter("@od", dtpOd.Value.Date),
                    new SqlParameter("@do", dtpDo.Value.Date)
                };
                if (!string.IsNullOrEmpty(tipFilter))
                    prms.Add(new SqlParameter("@tip", tipFilter));

                // The inner join drops orders that have no ledger rows. Debit, credit and the
                // entry count are aggregated per order, and the newest date and highest order
                // number come first.
                _dtNalozi = DatabaseManager.Instance.IzvrsiUpit($@"
SELECT
    n.BRNAL                                                         AS [Br.nal.],
    n.DATUM                                                         AS [Datum],
    n.TIPNAL                                                        AS [Tip],
    n.OPIS                                                          AS [Opis],
    ISNULL(n.NAPOMENA,'')                                          AS [Br.dok.],
    CAST(SUM(gk.duguje)   AS decimal(18,2))                        AS [Duguje],
    CAST(SUM(gk.potrazuje) AS decimal(18,2))                       AS [Potražuje],
    COUNT(gk.rbr)                                                   AS [Stavki]
FROM dbo.OpisNaloga n
INNER JOIN dbo.GlavnaKnjiga gk ON gk.brnal = n.BRNAL
WHERE n.DATUM BETWEEN @od AND @do
  {tipWhere}
GROUP BY n.BRNAL, n.DATUM, n.TIPNAL, n.OPIS, n.NAPOMENA
ORDER BY n.DATUM DESC, n.BRNAL DESC", prms.ToArray());

                // Clearing the binding first makes the grid rebuild its columns from the new table
                // instead of keeping the old ones.
                gridNalozi.DataSource = null;
                gridNalozi.DataSource = _dtNalozi;

                // The column tweaks are in their own try block, so a missing column name skips the
                // styling but still lets the status line update.
                try
                {
                    gridNalozi.Columns["Br.nal."].Width    = 65;
                    gridNalozi.Columns["Datum"].Width      = 82;
                    gridNalozi.Columns["Datum"].DefaultCellStyle.Format = "dd.MM.yyyy";
                    gridNalozi.Columns["Tip"].Width        = 55;
                    gridNalozi.Columns["Opis"].Width       = 280;
                    gridNalozi.Columns["Br.dok."].Width    = 150;
                    gridNalozi.Columns["Duguje"].Width     = 110;
                    gridNalozi.Columns["Potražuje"].Width  = 110;
                    gridNalozi.Columns["Stavki"].Width     = 55;
                    gridNalozi.Columns["Duguje"].DefaultCellStyle.Format = "#,##0.00";
                    gridNalozi.Columns["Potražuje"].DefaultCellStyle.Format = "#,##0.00";
                    gridNalozi.Columns["Duguje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    gridNalozi.Columns["Potražuje"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

                    // Boja po tipu
                    foreach (DataGridViewRow row in gridNalozi.Rows)
                    {
                        // Colours each row by order type: blue for KOMP, green for CES, brown for
                        // ASIG, black otherwise.
                        string tip = row.Cells["Tip"].Value?.ToString() ?? "";
                        row.DefaultCellStyle.ForeColor = tip == "KOMP" ? Color.FromArgb(24, 95, 165)
                                                       : tip == "CES"  ? Color.FromArgb(15, 109, 56)
                                                       : tip == "ASIG" ? Color.FromArgb(150, 80, 0)
                                                       : Color.Black;
                    }
                }
                catch { }


                // The count comes from the freshly loaded table, so it reflects the current
                // filters.
                lblStatus.Text = $"Pronađeno {_dtNalozi.Rows.Count} naloga — period {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}";
            }
            catch (Exception ex) { MessageBox.Show("Greška:\n" + ex.Message, "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Loads the entries of the order in the grid's current row, ordered by Rbr. Komitent joins
        /// on both analytic type and code, and an entry whose account or partner is missing still
        /// appears, with an empty name.
        /// </summary>
        private void UcitajStavke()
        {
            if (gridNalozi.CurrentRow == null) return;
            // If the cell does not convert to an int, the method returns and _aktBrNal keeps its
            // previous value.
            try { _aktBrNal = Convert.ToInt32(gridNalozi.CurrentRow.Cells["Br.nal."].Value); }
            catch { return; }

            try
            {
                _dtStavke = DatabaseManager.Instance.IzvrsiUpit($@"
SELECT
    gk.rbr                                                          AS [Rbr],
    RTRIM(gk.konto)                                                 AS [Konto],
    k.opis                                                          AS [Naziv konta],
    gk.TipAnalitike                                                 AS [Tip],
    gk.analitika                                                    AS [Šifra],
    LTRIM(RTRIM(ISNULL(km.NAZ1,'')+' '+ISNULL(km.NAZ2,'')))        AS [Komitent],
    gk.duguje                                                       AS [Duguje],
    gk.potrazuje                                                    AS [Potražuje],
    ISNULL(gk.brojdok,'')                                          AS [Br.dok.],
    ISNULL(gk.opis,'')                                             AS [Opis],
    gk.valuta                                                       AS [Valuta]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k ON k.konto = gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE gk.brnal = @b
ORDER BY gk.rbr",
                    new SqlParameter("@b", _aktBrNal));

                // The same null-then-rebind step as for the orders, so the columns match the new
                // entry table.
                gridStavke.DataSource = null;
                gridStavke.DataSource = _dtStavke;

                try
                {
                    gridStavke.Columns["Rbr"].Width           = 40;
                    gridStavke.Columns["Konto"].Width          = 80;
                    gridStavke.Columns["Naziv konta"].Width    = 180;
                    gridStavke.Columns["Tip"].Width            = 35;
                    gridStavke.Columns["Šifra"].Width          = 55;
                    gridStavke.Columns["Komitent"].Width       = 200;
                    gridStavke.Columns["Duguje"].Width         = 110;
                    gridStavke.Columns["Potražuje"].Width      = 110;
                    gridStavke.Columns["Valuta"].Width         = 82;
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Format      = "#,##0.00";
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Format   = "#,##0.00";
                    gridStavke.Columns["Duguje"].DefaultCellStyle.Alignment   = DataGridViewContentAlignment.MiddleRight;
                    gridStavke.Columns["Potražuje"].DefaultCellStyle.Alignment= DataGridViewContentAlignment.MiddleRight;
                    // Valuta holds a date here, so it gets the same day.month.year format as order
                    // dates.
                    gridStavke.Columns["Valuta"].DefaultCellStyle.Format      = "dd.MM.yyyy";
                }
                catch { }
            }
            catch (Exception ex) { lblStatus.Text = "Greška stavki: " + ex.Message; }
        }

        // ─────────────────────────────────────────────────
        //  ŠTAMPA
        // ─────────────────────────────────────────────────
        private void Stampaj()
        {
            // -1 means nothing has been selected yet. Order numbers are assumed to be positive.
            if (_aktBrNal <= 0)
            {
                MessageBox.Show("Odaberite nalog za štampu.", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var doc = new PrintDocument();
            doc.DefaultPageSettings.Landscape = false;
            // PaperSize takes hundredths of an inch, so 827 by 1169 is 8.27 by 11.69 inches, which
            // is A4. The 60 margins leave a 707-wide print area.
            doc.DefaultPageSettings.PaperSize  = new PaperSize("A4", 827, 1169);
            doc.DefaultPageSettings.Margins    = new Margins(60, 60, 60, 60);

            // This local is captured by the lambda and passed by ref, so the next row to print
            // survives from one PrintPage call to the next.
            int printRow = 0;
            doc.PrintPage += (s, e) => CrtajStranicuA4(s, e, ref printRow);

            using var dlg = new PrintDialog { Document = doc };
            // The document prints only when the user confirms the print dialog.
            if (dlg.ShowDialog() == DialogResult.OK) doc.Print();
        }

        /// <summary>
        /// Uses the same page setup and page routine as Stampaj, but shows the pages in a maximized
        /// preview window instead of printing.
        /// </summary>
        private void PrintPreview()
        {
            if (_aktBrNal <= 0)
            {
                MessageBox.Show("Odaberite nalog za pregled.", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var doc = new PrintDocument();
            doc.DefaultPageSettings.Landscape = false;
            doc.DefaultPageSettings.PaperSize  = new PaperSize("A4", 827, 1169);
            doc.DefaultPageSettings.Margins    = new Margins(60, 60, 60, 60);

            // Starts at 0 for each preview. CrtajStranicuA4 also resets it after the last page, so
            // a second rendering from the preview window starts from the first row again.
            int printRow = 0;
            doc.PrintPage += (s, e) => CrtajStranicuA4(s, e, ref printRow);

            using var preview = new PrintPreviewDialog { Document = doc,
                                                    WindowState = FormWindowState.Maximized,
                                                    Text = "Pregled štampe" };
            preview.ShowDialog(this);
        }

        /// <summary>
        /// Draws one page of the selected order. Every page repeats the company header, title,
        /// metadata and table header. Entry rows continue from printRow. Totals, the legal note,
        /// signatures and footer are drawn only on the page that finishes the rows, because a page
        /// break returns early.
        /// </summary>
        private void CrtajStranicuA4(object sender, PrintPageEventArgs e, ref int printRow)
        {
            var g    = e.Graphics;
            var rect = e.MarginBounds;
            float y  = rect.Top, x = rect.Left, W = rect.Width;

            DataRow hdr = null;
            // Linear search for the header row of the selected order. When no row matches, all
            // header fields stay empty and the title falls back to NALOG.
            if (_dtNalozi != null)
                foreach (DataRow r in _dtNalozi.Rows)
                    if (Convert.ToInt32(r["Br.nal."]) == _aktBrNal) { hdr = r; break; }

            string tip    = hdr?["Tip"]?.ToString()      ?? "";
            string opis   = hdr?["Opis"]?.ToString()      ?? "";
            string brdok  = hdr?["Br.dok."]?.ToString()   ?? "";
            string datum  = hdr == null ? "" : Convert.ToDateTime(hdr["Datum"]).ToString("dd.MM.yyyy");
            string tipTxt = tip switch
            {
                "KOMP" => "UGOVOR O KOMPENZACIJI",
                "CES"  => "UGOVOR O CESIJI",
                "ASIG" => "UGOVOR O ASIGNACIJI",
                _      => "NALOG"
            };

            var firma = DajFirmu();
            using var fontN = new Font("Segoe UI", 11, FontStyle.Bold);
            using var fontS = new Font("Segoe UI", 8,  FontStyle.Regular);

            // ── Zaglavlje firme ──
            if (!string.IsNullOrEmpty(firma[0]))
            {
                // FIRMA1 is printed bold as the company name. The loop below prints FIRMA2 to
                // FIRMA10 in small grey text and skips blank ones without leaving a gap.
                g.DrawString(firma[0], fontN, Brushes.Black, x, y); y += 15;
            }
            for (int i = 1; i <= 9; i++)
                if (!string.IsNullOrEmpty(firma[i]))
                {
                    g.DrawString(firma[i], fontS, Brushes.DimGray, x, y); y += 11;
                }

            y += 12;

            // ── Naslov dokumenta ──
            using var fontNaslov = new Font("Segoe UI", 14, FontStyle.Bold);
            var sz = g.MeasureString(tipTxt, fontNaslov);
            // Centres the text: half the print width minus half the measured text width. A
            // 300-wide title on the 707-wide area starts 203.5 in from the left margin.
            g.DrawString(tipTxt, fontNaslov, Brushes.Black, x + W / 2f - sz.Width / 2f, y);
            y += sz.Height + 4;

            using var fntMeta = new Font("Segoe UI", 9);
            string meta = $"Broj: {brdok}     Datum: {datum}     Br.naloga: {_aktBrNal}";
            var szM = g.MeasureString(meta, fntMeta);
            g.DrawString(meta, fntMeta, Brushes.DimGray, x + W / 2f - szM.Width / 2f, y);
            y += szM.Height;

            // Linija
            y += 6;
            g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1.5f), x, y, x + W, y);
            y += 10;

            // ── Opis ──
            if (!string.IsNullOrEmpty(opis))
            {
                using var fontOpis = new Font("Segoe UI", 9);
                g.DrawString("Predmet: " + opis, fontOpis, Brushes.Black, x, y);
                y += 20;
            }
            y += 8;

            // ── Zaglavlje tabele stavki ──
            if (_dtStavke != null && _dtStavke.Rows.Count > 0)
            {
                // The column widths sum to 650, which fits inside the 707-wide A4 print area. The
                // totals line below reuses these widths to line up under the amount columns.
                float[] kolW = { 35, 75, 160, 180, 100, 100 };
                string[] hdrs = { "Rbr", "Konto", "Naziv konta", "Komitent", "Duguje", "Potražuje" };

                using var fB = new Font("Segoe UI", 8, FontStyle.Bold);
                g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), x, y, W, 18);
                float cx = x;
                foreach (var (h, w) in hdrs.Zip(kolW, (a, b) => (a, b)))
                {
                    g.DrawString(h, fB, Brushes.White, cx + 2, y + 2);
                    cx += w;
                }
                y += 18;

                using var fD = new Font("Segoe UI", 8);
                decimal uk_d = 0, uk_p = 0;
                // On a continuation page, printRow points past rows already printed, so their
                // amounts are summed again here. The UKUPNO line on the last page therefore covers
                // every row, not just the last page.
                for (int k = 0; k < printRow; k++)
                {
                    uk_d += Convert.ToDecimal(_dtStavke.Rows[k]["Duguje"]);
                    uk_p += Convert.ToDecimal(_dtStavke.Rows[k]["Potražuje"]);
                }
                for (; printRow < _dtStavke.Rows.Count; printRow++)
                {
                    DataRow row = _dtStavke.Rows[printRow];
                    decimal d = Convert.ToDecimal(row["Duguje"]);
                    decimal p = Convert.ToDecimal(row["Potražuje"]);
                    uk_d += d; uk_p += p;
                    string[] vals = {
                        row["Rbr"].ToString(),
                        row["Konto"].ToString(),
                        Trunc(row["Naziv konta"].ToString(), 22),
                        Trunc(row["Komitent"].ToString(), 26),
                        d > 0 ? d.ToString("#,##0.00") : "",
                        p > 0 ? p.ToString("#,##0.00") : ""
                    };
                    // The stripe depends on the entry's Rbr being even, not on its position on the
                    // page.
                    if (Convert.ToInt32(row["Rbr"]) % 2 == 0)
                        g.FillRectangle(new SolidBrush(Color.FromArgb(246, 249, 253)), x, y, W, 16);

                    g.DrawLine(new Pen(Color.FromArgb(230, 234, 240)), x, y + 16, x + W, y + 16);
                    cx = x;
                    for (int i = 0; i < vals.Length; i++)
                    {
                        // The last two columns are right-aligned: the text ends 2 units before the
                        // column's right edge. Other columns start 2 units after the left edge.
                        float tx = i >= 4 ? cx + kolW[i] - g.MeasureString(vals[i], fD).Width - 2 : cx + 2;
                        g.DrawString(vals[i], fD, Brushes.Black, tx, y + 1);
                        cx += kolW[i];
                    }
                    y += 17;
                    // Breaks only when fewer than 80 units are left and at least one row remains.
                    // The loop increment is skipped by the return, so printRow is advanced by
                    // hand. With 50 rows and a break after row 30, the next page starts at row 31.
                    if (y > rect.Bottom - 80 && printRow + 1 < _dtStavke.Rows.Count)
                    {
                        printRow++;
                        e.HasMorePages = true;
                        return;
                    }
                }

                y += 4;
                g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1), x, y, x + W, y);
                y += 4;
                using var fB2 = new Font("Segoe UI", 9, FontStyle.Bold);
                // 35+75+160+180 = 450, so the debit total ends at 550 and the credit total at 650,
                // matching the amount column edges.
                float totX = x + kolW[0] + kolW[1] + kolW[2] + kolW[3];
                g.DrawString("UKUPNO:", fB2, Brushes.Black, x + 2, y);
                g.DrawString(uk_d.ToString("#,##0.00"), fB2, Brushes.Black,
                    totX + kolW[4] - g.MeasureString(uk_d.ToString("#,##0.00"), fB2).Width - 2, y);
                g.DrawString(uk_p.ToString("#,##0.00"), fB2, Brushes.Black,
                    totX + kolW[4] + kolW[5] - g.MeasureString(uk_p.ToString("#,##0.00"), fB2).Width - 2, y);
                y += 20;
            }

            // ── Napomena ──
            y += 20;
            using var fn = new Font("Segoe UI", 9);
            // The legal wording depends only on the order type. Other types print no note.
            string napPayment = tip switch
            {
                "KOMP" => "Strane su saglasne da međusobno prebiju svoja potraživanja i obaveze u iznosu navedenom u ovom dokumentu.\nKompenzacijom prestaju međusobne obaveze do visine manjeg iznosa.",
                "CES"  => "Cedent ustupa svoja potraživanja cesionaru u skladu s odredbama Zakona o obligacionim odnosima.\nCesionar preuzima sva prava na potraživanje prema dužniku.",
                "ASIG" => "Asignant upućuje asignata da u ime i za račun asignanta izvrši isplatu asignataru.\nAsignat prihvata uputu i obavezuje se na ispunjenje.",
                _      => ""
            };
            if (!string.IsNullOrEmpty(napPayment))
            {
                // The text wraps inside a box 60 units high. A longer note is clipped rather than
                // pushing the signatures down.
                var rNap = new RectangleF(x, y, W, 60);
                g.DrawString(napPayment, fn, Brushes.Black, rNap);
                y += 70;
            }

            // ── Potpisi ──
            float potpisY = rect.Bottom - 90;
            g.DrawLine(new Pen(Color.FromArgb(200, 200, 200)), x, potpisY, x + W, potpisY);
            potpisY += 6;

            using var fpSub = new Font("Segoe UI", 8);
            string[] potpisi;
            switch (tip)
            {
                case "KOMP": potpisi = new[] { "Kupac (potražilac)", "Dobavljač (obveznik)", "M.P." }; break;
                case "CES":  potpisi = new[] { "Cedent (stari povjerilac)", "Cesionar (novi povjerilac)", "Dužnik / M.P." }; break;
                case "ASIG": potpisi = new[] { "Asignant (upućitelj)", "Asignat (dužnik)", "Asignatar / M.P." }; break;
                default:      potpisi = new[] { "Strana 1", "Strana 2", "M.P." }; break;
            }

            // Three equal columns. Each signature line starts at 10% of its column and spans 70%,
            // and the role caption is centred under the line.
            float potpisW = W / 3f;
            for (int i = 0; i < 3; i++)
            {
                float lx = x + i * potpisW + potpisW * 0.1f;
                float lw = potpisW * 0.7f;
                g.DrawLine(new Pen(Color.Black, 0.5f), lx, potpisY + 30, lx + lw, potpisY + 30);
                var szp = g.MeasureString(potpisi[i], fpSub);
                g.DrawString(potpisi[i], fpSub, Brushes.DimGray, lx + lw / 2f - szp.Width / 2f, potpisY + 32);
                g.DrawString("Potpis i pečat", fpSub, Brushes.LightGray,
                    lx + lw / 2f - g.MeasureString("Potpis i pečat", fpSub).Width / 2f, potpisY + 16);
            }

            // Footer
            using var ff = new Font("Segoe UI", 7.5f);
            string footerTxt = $"Strana 1  ·  {firma[0]}  ·  {DateTime.Now:dd.MM.yyyy HH:mm}";
            var szF = g.MeasureString(footerTxt, ff);
            g.DrawString(footerTxt, ff, Brushes.Gray, x + W / 2f - szF.Width / 2f, rect.Bottom - 16);

            // Resetting here, after the last row, lets the same document be rendered again from
            // the first row.
            printRow = 0;
            e.HasMorePages = false;
        }

        // ─────────────────────────────────────────────────
        //  EXPORT EXCEL
        // ─────────────────────────────────────────────────
        private void ExportExcel()
        {
            // Exports the order summary table as loaded, not the selected order's entries, with
            // the period as an extra heading line.
            if (_dtNalozi == null || _dtNalozi.Rows.Count == 0)
            {
                MessageBox.Show("Nema podataka za export.", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ExportHelper.ExportujExcel(_dtNalozi, "Kompenzacije i cesije",
                new[] { $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}" });
        }

        // ─────────────────────────────────────────────────
        //  HELPERI
        // ─────────────────────────────────────────────────
        private static string[] DajFirmu()
        {
            var fi = new string[12];
            for (int i = 0; i < fi.Length; i++) fi[i] = "";
            try
            {
                var dt = DatabaseManager.Instance.IzvrsiUpit("SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM dbo.Podesenja");
                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    // A missing column yields an empty string instead of an exception, and values
                    // are trimmed.
                    string Sf(string col) => r.Table.Columns.Contains(col) ? r[col]?.ToString()?.Trim() ?? "" : "";
                    for (int j = 1; j <= 10; j++) fi[j - 1] = Sf($"FIRMA{j}");
                }
            }
            catch { }
            return fi;
        }

        /// <summary>
        /// Keeps strings up to max characters as they are. A longer one is cut to max-2 characters
        /// plus "..", so with max 22 a 30-character name becomes 20 characters and "..".
        /// </summary>
        private static string Trunc(string s, int max)
            => s == null ? "" : s.Length > max ? s.Substring(0, max - 2) + ".." : s;

        /// <summary>
        /// Builds a read-only, full-row-select grid with the shared colours. rh sets the row height
        /// through the row template.
        /// </summary>
        private DataGridView Grid(int rh) => new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Font = new Font("Segoe UI", 8.5f), RowTemplate = { Height = rh },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(246, 249, 253) },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Padding = new Padding(4)
            },
            EnableHeadersVisualStyles = false
        };

        private ToolStripButton TsBtn(ToolStrip ts, string t, Color c)
        {
            var b = new ToolStripButton(t)
            {
                BackColor = c,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                Margin    = new Padding(3, 2, 3, 2),
                Padding   = new Padding(10, 4, 10, 4)
            };
            ts.Items.Add(b);
            return b;
        }

        /// <summary>
        /// The 5-unit top margin lines the filter captions up with the combo and date pickers in
        /// the flow panel.
        /// </summary>
        private static Label FL(string t) => new Label
        {
            Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 5, 0, 0)
        };
    }
}
