/*
 * Shows a modal picker dialog that runs a caller-supplied SQL query and lists its rows in a
 * read-only grid, filtered by whatever is typed in the search box. Each text change re-runs the
 * query with the typed text bound to @trazi, plus any fixed parameters given by the caller. Enter,
 * double-click or the Odaberi button stores the highlighted row in OdabraniRed and closes the
 * dialog with OK. Escape or Otkaži closes it with Cancel. The static factories build ready-made
 * queries for partners, accounts and partner types, each written to accept an empty @trazi as "no
 * filter".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // Jedinstvena univerzalna traka za pretragu — samo grid i filter, bez izgleda podforme.
    // ENTER / dvostruki klik = odabir.
    public class FrmLookup : Form
    {
        /// <summary>
        /// Stays null until Odaberi maps the highlighted grid row back to its DataTable row;
        /// callers read it after ShowDialog returns.
        /// </summary>
        public DataRow OdabraniRed { get; private set; }

        private DataGridView grid;
        private TextBox txtTrazi;
        private Label    lblNaslov;

        private readonly string               _sql;
        /// <summary>
        /// Never sent to the query as-is; Trazi builds new SqlParameter objects from their names
        /// and values on every search.
        /// </summary>
        private readonly SqlParameter[]       _baseParams;
        private readonly string               _naslov;
        private readonly string               _pocetnaPretraga;

        public FrmLookup(string naslov, string sql,
                         SqlParameter[] baseParams = null, string pocetnaPretraga = "")
        {
            _naslov           = naslov;
            _sql              = sql;
            // A null array becomes empty so the copy loop in Trazi needs no null check.
            _baseParams       = baseParams ?? Array.Empty<SqlParameter>();
            _pocetnaPretraga  = pocetnaPretraga ?? "";

            Text            = naslov;
            Size            = new Size(700, 480);
            MinimumSize     = new Size(500, 350);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Font            = new Font("Segoe UI", 10f);

            // Any exception from setting the icon is swallowed, so the dialog still opens without
            // it.
            try { AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
            // With a non-empty initial text, the assignment raises TextChanged and runs the query
            // once, then the explicit call runs it again; with an empty text only the explicit
            // call runs it, so the grid is filled on open either way.
            Load += (s, e) =>
            {
                txtTrazi.Text = _pocetnaPretraga;
                txtTrazi.SelectAll();
                txtTrazi.Focus();
                Trazi(txtTrazi.Text);
            };
        }

        // ── Izgradnja jednostavne forme ───────────────────────────────────────
        private void Izgradi()
        {
            // Naslov
            var pnlNaslov = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 36,
                BackColor = Color.FromArgb(24, 95, 165)
            };
            lblNaslov = new Label
            {
                Dock      = DockStyle.Fill,
                Text      = "  " + _naslov,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 12f, FontStyle.Bold)
            };
            pnlNaslov.Controls.Add(lblNaslov);

            // Red za pretragu
            var pnlFil = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                BackColor = Color.White,
                Padding   = new Padding(8, 7, 8, 4)
            };
            // Draws a one-pixel separator along the bottom edge of the filter row.
            pnlFil.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)),
                    0, pnlFil.Height - 1, pnlFil.Width, pnlFil.Height - 1);

            var flow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents  = false
            };
            var lblLb = new Label { Text = "Traži (šifra / naziv):", AutoSize = true,
                                    TextAlign = ContentAlignment.MiddleLeft };
            var spacer = new Panel { Width = 4, Height = 1 };
            txtTrazi = new TextBox { Width = 350, Font = new Font("Segoe UI", 9f) };
            // Every keystroke means one database query; there is no delay or batching between
            // changes.
            txtTrazi.TextChanged += (s, e) => Trazi(txtTrazi.Text);

            flow.Controls.Add(lblLb);
            flow.Controls.Add(spacer);
            flow.Controls.Add(txtTrazi);
            pnlFil.Controls.Add(flow);

            // Grid
            grid = new DataGridView
            {
                Dock                    = DockStyle.Fill,
                ReadOnly                = true,
                AllowUserToAddRows      = false,
                AllowUserToDeleteRows   = false,
                AllowUserToResizeRows   = false,
                MultiSelect             = false,
                SelectionMode           = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible       = false,
                BorderStyle             = BorderStyle.None,
                BackgroundColor         = Color.White,
                GridColor               = Color.FromArgb(230, 234, 240),
                ColumnHeadersHeight     = 26,
                RowTemplate             = { Height = 22 },
                CellBorderStyle         = DataGridViewCellBorderStyle.SingleHorizontal,
                Font                    = new Font("Segoe UI", 10f),
                EnableHeadersVisualStyles = false
            };
            // EnableHeadersVisualStyles is false, so these header colours are used instead of the
            // system theme.
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(24, 95, 165)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = grid.Font,
                BackColor = Color.White, ForeColor = Color.FromArgb(30, 30, 30),
                SelectionBackColor = Color.FromArgb(214, 229, 248),
                SelectionForeColor = Color.FromArgb(10, 40, 80),
                Padding = new Padding(4, 0, 4, 0)
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(246, 249, 253),
                SelectionBackColor = Color.FromArgb(214, 229, 248)
            };
            grid.EnableHeadersVisualStyles = false;

            grid.DoubleClick += (s, e) => Odaberi();
            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) Odaberi();
            };
            // Down moves focus into the grid and highlights its first row. Enter chooses a row
            // only when one is selected. Escape cancels, and setting DialogResult on a modal form
            // closes it.
            txtTrazi.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Down && grid.Rows.Count > 0)
                {
                    grid.Focus();
                    grid.Rows[0].Selected = true;
                }
                else if (e.KeyCode == Keys.Return && grid.SelectedRows.Count > 0)
                    Odaberi();
                else if (e.KeyCode == Keys.Escape)
                    DialogResult = DialogResult.Cancel;
            };

            // Dugmad na dnu
            var pnlBtn = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 42,
                BackColor = Color.White,
                Padding   = new Padding(8, 6, 8, 6)
            };
            pnlBtn.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)), 0, 0, pnlBtn.Width, 0);

            // Position is set by hand with Left and Top inside the bottom panel, not through a
            // layout container.
            var btnOk = new Button
            {
                Text      = "✔  Odaberi",
                AutoSize  = true,
                Height    = 34,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Left      = 8, Top = 6,
                Font      = new Font("Segoe UI", 12f)
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) => Odaberi();

            var btnOtkazi = new Button
            {
                Text      = "Otkaži",
                AutoSize  = true,
                Height    = 34,
                FlatStyle = FlatStyle.Flat,
                Left      = 120, Top = 6,
                Font      = new Font("Segoe UI", 12f)
            };
            // Sets Cancel and closes, so OdabraniRed stays as it was.
            btnOtkazi.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            pnlBtn.Controls.Add(btnOk);
            pnlBtn.Controls.Add(btnOtkazi);

            // Panel za grid sa paddingom
            var pnlGrid = new Panel
            {
                Dock    = DockStyle.Fill,
                Padding = new Padding(6, 4, 6, 0)
            };
            pnlGrid.Controls.Add(grid);

            // Docking runs from the last added control backwards. pnlBtn takes the bottom first,
            // then pnlNaslov the top, then pnlFil goes below the title, and pnlGrid fills what is
            // left.
            Controls.Add(pnlGrid);
            Controls.Add(pnlFil);
            Controls.Add(pnlNaslov);
            Controls.Add(pnlBtn);
        }

        // ── Pretraga ──────────────────────────────────────────────────────────
        private void Trazi(string tekst)
        {
            try
            {
                // Parameters are rebuilt for each search from the stored names and values, so each
                // query gets its own objects.
                var parms = new System.Collections.Generic.List<SqlParameter>();
                foreach (var p in _baseParams)
                    parms.Add(new SqlParameter(p.ParameterName, p.Value));
                // @trazi is always supplied. Blank or whitespace-only text becomes "", which the
                // queries treat as "show all". Other text is trimmed, so "  ab " searches for
                // "ab".
                parms.Add(new SqlParameter("@trazi",
                    string.IsNullOrWhiteSpace(tekst) ? "" : tekst.Trim()));

                DataTable dt = DatabaseManager.Instance.IzvrsiUpit(_sql, parms.ToArray());

                grid.DataSource = null;
                grid.DataSource = dt;

                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // Sorting is turned off so grid row positions stay equal to DataTable row
                    // positions, which Odaberi relies on.
                    col.SortMode        = DataGridViewColumnSortMode.NotSortable;
                    col.MinimumWidth    = 40;
                    // The null-conditional skips any grid column whose name is not found in the
                    // table. Decimal columns show two decimals with the culture's group separator,
                    // right-aligned, so 1234.5 appears as 1,234.50 in an English culture.
                    if (dt.Columns[col.Name]?.DataType == typeof(decimal))
                    {
                        col.DefaultCellStyle.Format    = "N2";
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    }
                }

                // Highlighting the first row lets Enter in the search box choose it without
                // touching the grid.
                if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
            }
            catch (Exception ex)
            {
                // On failure the message is shown as a warning and the grid keeps the results from
                // the previous search.
                MessageBox.Show("Greška pretrage:\n" + ex.Message, "Greška",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Odaberi()
        {
            // Does nothing when no row is highlighted, for example after a search that returns no
            // rows.
            if (grid.SelectedRows.Count == 0) return;
            var row = grid.SelectedRows[0];
            var dt  = grid.DataSource as DataTable;
            // The grid index is used directly as a DataTable row index. This is valid because
            // sorting is disabled and rows come straight from the table.
            if (dt != null && row.Index < dt.Rows.Count)
                OdabraniRed = dt.Rows[row.Index];
            DialogResult = DialogResult.OK;
            Close();
        }

        // ── Prečice: lookup za česte slučajeve ───────────────────────────────

        public static FrmLookup ZaKomitenta(string tip = null, string pocetnaPretraga = "")
        {
            // A null or empty tip gives the all-types query, which adds the type description and
            // the town (NAZ2) and orders by type then code. Otherwise results are limited to @tip
            // and NAZ1 and NAZ2 are joined into one name. The code matches as a prefix, so "12"
            // finds 120 and 1234 but not 312. Name and VAT number match anywhere in the text.
            string tipUslov = (tip == "" || tip == null)
                ? @"SELECT k.TIP, tk.OPIS AS [Tip naziv], k.SIFRA,
                       LTRIM(RTRIM(ISNULL(k.NAZ1,''))) AS [Naziv],
                       ISNULL(k.NAZ2,'') AS [Grad],
                       ISNULL(k.PDVBROJ,'') AS [PDV broj]
                   FROM dbo.Komitenti k
                   LEFT JOIN dbo.TipKomitenta tk ON tk.TIP=k.TIP
                   WHERE (@trazi='' OR k.NAZ1 LIKE '%'+@trazi+'%'
                       OR CAST(k.SIFRA AS varchar) LIKE @trazi+'%'
                       OR k.PDVBROJ LIKE '%'+@trazi+'%'
                       OR k.NAZ2 LIKE '%'+@trazi+'%')
                   ORDER BY k.TIP, k.SIFRA"
                : @"SELECT k.TIP, k.SIFRA,
                       LTRIM(RTRIM(ISNULL(k.NAZ1,'')+' '+ISNULL(k.NAZ2,''))) AS [Naziv],
                       ISNULL(k.PDVBROJ,'') AS [PDV broj]
                   FROM dbo.Komitenti k
                   WHERE k.TIP=@tip
                     AND (@trazi='' OR k.NAZ1 LIKE '%'+@trazi+'%'
                       OR CAST(k.SIFRA AS varchar) LIKE @trazi+'%'
                       OR k.PDVBROJ LIKE '%'+@trazi+'%')
                   ORDER BY k.SIFRA";

            // @tip is added only when the query refers to it; the all-types query gets no fixed
            // parameters.
            SqlParameter[] parms = (tip == null || tip == "") ? Array.Empty<SqlParameter>()
                                                               : new[] { new SqlParameter("@tip", tip) };
            return new FrmLookup("Odabir komitenta", tipUslov, parms, pocetnaPretraga);
        }

        public static FrmLookup ZaKonto(string pocetnaPretraga = "")
        {
            // The account number matches as a prefix and the description anywhere, so "20" lists
            // 200, 2010 and so on. ZaKontiranje = 1 shows "Da" and any other value shows blank.
            const string sql = @"
SELECT k.konto AS [Konto], k.opis AS [Naziv],
    ISNULL(tk.OPIS,'') AS [Tip analitike],
    CASE k.ZaKontiranje WHEN 1 THEN 'Da' ELSE '' END AS [Za kont.]
FROM dbo.Konta k
LEFT JOIN dbo.TipKomitenta tk ON tk.TIP=k.TipAnalitike
WHERE (@trazi='' OR k.konto LIKE @trazi+'%'
    OR k.opis LIKE '%'+@trazi+'%')
ORDER BY k.konto";
            return new FrmLookup("Odabir konta", sql, null, pocetnaPretraga);
        }

        public static FrmLookup ZaTipKomitenta(string pocetnaPretraga = "")
        {
            // Both code and description match anywhere in the text. Results are ordered by code
            // and no fixed parameters are needed.
            const string sql = @"
SELECT TIP, OPIS AS [Naziv], OBJASNJENJE AS [Objašnjenje]
FROM dbo.TipKomitenta
WHERE (@trazi='' OR OPIS LIKE '%'+@trazi+'%' OR TIP LIKE '%'+@trazi+'%')
ORDER BY TIP";
            return new FrmLookup("Odabir tipa", sql, null, pocetnaPretraga);
        }
    }
}
