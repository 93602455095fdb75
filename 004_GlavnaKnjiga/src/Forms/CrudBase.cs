/*
 * A Windows Forms base for list-and-edit screens. InicijalizirajBase builds a toolbar, a filter
 * panel, a read-only grid, a lower edit panel and a status bar, then wires the toolbar buttons and
 * grid events to virtual hooks that subclasses override. It must run before the form is shown,
 * since the buttons, grid and status label exist only after it. On Load, UcitajListu runs and the
 * form is cleared under the _loading flag, so grid selection events do not refill the form while
 * data is being bound. PostaviStanjeForma and _izmjena together track whether the lower panel is
 * viewing a row, editing it, or entering a new one.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace NorneRia.Forms
{
    public class CrudBase : Form
    {
        protected ToolStrip toolStrip;
        protected DataGridView grid;
        protected Panel pnlForma;
        protected Panel pnlFilter;   // filteri za pretragu
        protected StatusStrip statusBar;
        protected ToolStripStatusLabel lblStatus;
        /// <summary>
        /// Holds the DataTable last passed to PrikaziUGrid and stays null until that call.
        /// </summary>
        protected DataTable _podaci;
        /// <summary>
        /// Double-click sets this to true and AkcijaNoviRed sets it to false, so while edit mode is
        /// on, false marks a new record and true an existing row being changed.
        /// </summary>
        protected bool _izmjena = false;  // false=pregled, true=unos/izmjena
        /// <summary>
        /// While true, the grid's SelectionChanged and CellDoubleClick handlers do nothing, because
        /// rebinding DataSource raises selection changes that would otherwise call PopuniFormu
        /// during binding.
        /// </summary>
        protected bool _loading = false;
        protected ToolStripButton btnNovi, btnSnimi, btnObrisi, btnOtkazi;

        public CrudBase() { }

        protected void InicijalizirajBase()
        {
            // Forma
            this.Size = new Size(1100, 700);
            this.MinimumSize = new Size(800, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.Font = new Font("Segoe UI", 9f);
            this.BackColor = Color.FromArgb(245, 247, 250);

            // ── Toolbar ───────────────────────────────────────────────────────
            toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.White,
                Padding = new Padding(4, 2, 4, 2),
                RenderMode = ToolStripRenderMode.System
            };

            // Btn adds each button to toolStrip as it is created, so the order of these calls is
            // the left-to-right toolbar order, and the separators added between calls fall between
            // those buttons.
            btnNovi = Btn("＋  Novi",    Color.FromArgb(15,109,56),   Color.White);
            btnSnimi= Btn("✔  Snimi",   Color.FromArgb(24,95,165),   Color.White);
            btnObrisi=Btn("✕  Obriši",  Color.FromArgb(163,45,45),   Color.White);
            toolStrip.Items.Add(new ToolStripSeparator());
            btnOtkazi=Btn("↩  Otkaži",  Color.FromArgb(100,100,100), Color.White);
            toolStrip.Items.Add(new ToolStripSeparator());
            // The close button is not kept in a field; only its Click handler is attached.
            Btn("⊠  Zatvori", Color.FromArgb(60,60,60), Color.White)
                .Click += (s,e) => Close();

            // Eventi toolbara
            btnNovi.Click  += (s, e) => AkcijaNoviRed();
            btnSnimi.Click += (s, e) => AkcijaSnimi();
            btnObrisi.Click+= (s, e) => AkcijaObrisi();
            btnOtkazi.Click+= (s, e) => AkcijaOtkazi();

            // Starts in view mode, with Snimi and Otkazi disabled and Novi and Obriši enabled.
            PostaviStanjeForma(false);

            // Created only if a subclass has not already assigned its own panel before calling
            // this method, so a subclass can supply and fill its own filter panel.
            if (pnlFilter == null)
            {
                pnlFilter = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 44,
                    BackColor = Color.White,
                    Padding = new Padding(8, 7, 8, 4)
                };
            }
            // Draws a one-pixel separator along the bottom edge; Height-1 is the last visible
            // pixel row, for example row 43 for the default height of 44.
            pnlFilter.Paint += (s,e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220,225,235)),
                    0, pnlFilter.Height-1, pnlFilter.Width, pnlFilter.Height-1);

            // ── DataGridView ──────────────────────────────────────────────────
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(230,234,240),
                ColumnHeadersHeight = 26,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowTemplate = { Height = 22 },
                Font = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false
            };

            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(24,95,165),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(24,95,165),
                SelectionForeColor = Color.White
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = grid.Font,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30,30,30),
                SelectionBackColor = Color.FromArgb(214,229,248),
                SelectionForeColor = Color.FromArgb(10,40,80),
                Padding = new Padding(4,0,4,0)
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(246,249,253),
                SelectionBackColor = Color.FromArgb(214,229,248),
                SelectionForeColor = Color.FromArgb(10,40,80)
            };

            // Klik na red → prikaži u formi
            grid.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                if (grid.SelectedRows.Count > 0)
                    PopuniFormu(grid.SelectedRows[0]);
            };

            // Dvostruki klik → izmjena
            grid.CellDoubleClick += (s, e) =>
            {
                // Edits the selected row in place; unlike AkcijaNoviRed, this sets _izmjena to
                // true so the row is treated as an existing record.
                if (_loading || grid.SelectedRows.Count == 0) return;
                _izmjena = true;
                PostaviStanjeForma(true);
                FokusirajPrvoPolje();
            };

            // ── Forma panel (donji panel) ─────────────────────────────────────
            if (pnlForma == null)
            {
                // As with pnlFilter, a panel assigned by the subclass before this call is kept.
                pnlForma = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 210,
                    BackColor = Color.White,
                    Padding = new Padding(12,10,12,10)
                };
            }
            // Draws a 2-pixel accent line along the top edge, under the splitter.
            pnlForma.Paint += (s,e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(24,95,165),2f),
                    0, 0, pnlForma.Width, 0);

            // ── StatusBar ─────────────────────────────────────────────────────
            statusBar = new StatusStrip { BackColor = Color.White };
            lblStatus = new ToolStripStatusLabel("Spreman");
            // Spring makes the hint label take all remaining width, which pushes its right-aligned
            // text to the far end of the strip.
            var lblHint = new ToolStripStatusLabel(
                "  Klik = pregled  ·  Dvostruki klik = izmijeni  ·  Novi = dodaj")
            { Spring=true, TextAlign=ContentAlignment.MiddleRight,
              ForeColor=Color.FromArgb(150,150,150) };
            statusBar.Items.Add(lblStatus);
            statusBar.Items.Add(lblHint);

            // ── Raspored ──────────────────────────────────────────────────────
            var splitter = new Splitter
            {
                Dock = DockStyle.Bottom,
                Height = 5,
                BackColor = Color.FromArgb(220,225,235)
            };

            // Grid panel (da filteri budu iznad grida)
            var pnlGrid = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 8, 0)
            };
            pnlGrid.Controls.Add(grid);

            // Redoslijed Dock=Bottom je obrnut!
            // Dodajemo: grid pa filter pa forma pa toolbar (natrag)
            this.Controls.Add(pnlGrid);
            this.Controls.Add(splitter);
            this.Controls.Add(pnlForma);
            this.Controls.Add(pnlFilter);
            this.Controls.Add(toolStrip);
            this.Controls.Add(statusBar);

            // ── Load ──────────────────────────────────────────────────────────
            this.Load += (s, e) =>
            {
                // _loading is reset in finally, so an exception from UcitajListu does not leave
                // the grid handlers disabled for the rest of the form's life.
                _loading = true;
                try { UcitajListu(); PopuniFormu(null); }
                finally { _loading = false; }
            };
        }

        // ── Toolbar helper ────────────────────────────────────────────────────
        private ToolStripButton Btn(string t, Color bg, Color fg)
        {
            var b = new ToolStripButton(t)
            {
                BackColor = bg,
                ForeColor = fg,
                Padding = new Padding(8,2,8,2),
                Margin = new Padding(2),
                DisplayStyle = ToolStripItemDisplayStyle.Text
            };
            toolStrip.Items.Add(b);
            return b;
        }

        // ── Akcije toolbara ───────────────────────────────────────────────────
        protected void AkcijaNoviRed()
        {
            // ClearSelection runs before PopuniFormu(null), so the SelectionChanged it raises
            // finds no selected row and cannot refill the form that is being emptied for a new
            // record.
            _izmjena = false;
            grid.ClearSelection();
            PopuniFormu(null);
            PostaviStanjeForma(true);
            FokusirajPrvoPolje();
        }

        protected void AkcijaOtkazi()
        {
            // Leaves edit mode and reloads the fields from the selected row, dropping unsaved
            // input; with no selection, for example after Novi, the form is emptied. _izmjena is
            // left as it was.
            PostaviStanjeForma(false);
            if (grid.SelectedRows.Count > 0)
                PopuniFormu(grid.SelectedRows[0]);
            else
                PopuniFormu(null);
        }

        // ── Stanje toolbara ───────────────────────────────────────────────────
        protected void PostaviStanjeForma(bool editMode)
        {
            // Save and cancel are enabled only in edit mode, and new and delete only outside it,
            // so no new record or delete can start while an edit is pending.
            btnSnimi.Enabled = editMode;
            btnOtkazi.Enabled = editMode;
            btnNovi.Enabled = !editMode;
            btnObrisi.Enabled = !editMode;

            // The first call, from InicijalizirajBase, comes before pnlForma is created, so
            // pnlForma can still be null here.
            if (pnlForma != null)
                pnlForma.BackColor = editMode
                    ? Color.FromArgb(248,252,255)
                    : Color.White;
        }

        // ── Grid helper ───────────────────────────────────────────────────────
        protected void PrikaziUGrid(DataTable dt)
        {
            _loading = true;
            try
            {
                _podaci = dt;
                // Setting null first makes the grid regenerate its columns from dt, even when the
                // same table object is passed again.
                grid.DataSource = null;
                grid.DataSource = dt;
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    col.SortMode = DataGridViewColumnSortMode.Automatic;
                    col.MinimumWidth = 50;
                    // Grid columns are matched to table columns by name, and ?. leaves any grid
                    // column without a match at default formatting. Decimals use N2 in the current
                    // culture, so 1234.5 shows with two decimals and grouping, for example
                    // 1,234.50.
                    if (dt.Columns[col.Name]?.DataType == typeof(decimal))
                    {
                        col.DefaultCellStyle.Format = "N2";
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        col.Width = 100;
                    }
                    else if (dt.Columns[col.Name]?.DataType == typeof(DateTime))
                    {
                        col.DefaultCellStyle.Format = "dd.MM.yyyy";
                        col.Width = 90;
                    }
                }
                // N0 groups thousands, so 12500 rows show as "Redova: 12,500" in a comma-grouping
                // culture.
                if (lblStatus != null)
                    lblStatus.Text = $"Redova: {dt.Rows.Count:N0}";
            }
            finally { _loading = false; }
        }

        // ── Pomoćne ───────────────────────────────────────────────────────────
        protected void PrikaziGresku(Exception ex) =>
            MessageBox.Show("Greška:\n\n" + ex.Message, "Greška",
                MessageBoxButtons.OK, MessageBoxIcon.Error);

        protected bool Potvrdi(string p) =>
            MessageBox.Show(p, "Potvrda", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;

        /// <summary>
        /// Hooks that subclasses override; the base versions do nothing. UcitajListu runs on Load,
        /// PopuniFormu gets the selected row or null to clear the fields, AkcijaSnimi and
        /// AkcijaObrisi run from their toolbar buttons, and FokusirajPrvoPolje runs after edit mode
        /// is entered.
        /// </summary>
        protected virtual void UcitajListu() { }
        protected virtual void PopuniFormu(DataGridViewRow red) { }
        protected virtual void AkcijaSnimi() { }
        protected virtual void AkcijaObrisi() { }
        protected virtual void FokusirajPrvoPolje() { }

        protected static Label Lbl(string t) => new Label
        {
            Text=t, AutoSize=true,
            TextAlign=ContentAlignment.MiddleLeft,
            Font=new Font("Segoe UI",8.5f)
        };

        /// <summary>
        /// Builds a flat, borderless button for use in subclass layouts.
        /// </summary>
        protected static Button Dugme(string t, Color bg, Color fg) => new Button
        {
            Text=t, AutoSize=true,
            BackColor=bg, ForeColor=fg,
            FlatStyle=FlatStyle.Flat,
            Height=28,
            Font=new Font("Segoe UI",9f),
            FlatAppearance={BorderSize=0}
        };
    }
}
