/*
 * Builds a general-ledger reports window with three parts: a left sidebar that picks the report, a
 * top filter panel with date, account and analytic-code ranges, and a read-only grid. A click on a
 * sidebar entry stores the report kind in _aktivniRpt and calls PrikaziIzvjestaj. For three kinds
 * that call opens a separate modal form built from the current filters. For the other kinds it
 * fills _dtAktivni from a SQL query or from LedgerReports/ReportSummaries and hands it to
 * PrikaziUGrid. _dtAktivni and _naslovAktivni are the state shared by the grid, print preview and
 * Excel export, so those actions have data only after a grid report has run. The analytic-type
 * combo drives both the query filter (through Tip()) and the analytic lookup search (through
 * _searchType).
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using System.Windows.Forms;

namespace NorneRia.Forms
{
    public class FrmIzvjestaji : System.Windows.Forms.Form
    {
        // ── Sidebar ───────────────────────────────────────────────────────────
        System.Windows.Forms.Panel pnlLeft;

        // ── Filter ────────────────────────────────────────────────────────────
        System.Windows.Forms.Panel pnlFilter;
        /// <summary>
        /// Start and end of the report period; Izgradi sets them to 1 January and 31 December of
        /// the working year.
        /// </summary>
        System.Windows.Forms.DateTimePicker dtpOd, dtpDo;
        /// <summary>
        /// Account range bounds, defaulting to "0" and "999999999" so every account falls between
        /// them; they are compared as strings.
        /// </summary>
        SearchLookupBox txtKontoOd, txtKontoDo;
        /// <summary>
        /// Analytic code range; its text is parsed as integers by CurrentFilter and
        /// PrikaziKarticaAnalitike.
        /// </summary>
        SearchLookupBox txtAnalitikaOd, txtAnahtikaDo;
        /// <summary>
        /// Analytic type filter, filled from dbo.TipKomitenta with a leading entry whose value ""
        /// means every type.
        /// </summary>
        System.Windows.Forms.ComboBox cmbTipAnalitike;
        System.Windows.Forms.Label lblStatus;
        // ── Grid ──────────────────────────────────────────────────────────────
        System.Windows.Forms.DataGridView grid;
        /// <summary>
        /// Table currently shown in the grid and read by print preview and export; it stays null
        /// until the first grid report runs.
        /// </summary>
        DataTable _dtAktivni;

        // Koji izvještaj je trenutno aktivan
        TipRpt _aktivniRpt = TipRpt.NaloziKum;
        /// <summary>
        /// Copy of Tip() refreshed when the type combo changes; the analytic search lambdas read it
        /// each time they run.
        /// </summary>
        string _searchType = "";
        /// <summary>
        /// Title of the shown report, used in the status line, the print header and the Excel
        /// export.
        /// </summary>
        string _naslovAktivni = "";

        // ─────────────────────────────────────────────────────────────────────

        public FrmIzvjestaji()
        {
            Text = "Izvještaji GK";
            Size = new Size(1200, 820);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9f);
            // A failure to set the icon is ignored so the window still opens.
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            // Izgradi also registers the Load handler, which fills the type combo and shows the
            // default report.
            Izgradi();
        }

        void Izgradi()
        {
            // ── Sidebar ───────────────────────────────────────────────────────
            pnlLeft = new Panel
            {
                Dock = DockStyle.Left,
                Width = 192,
                BackColor = Color.FromArgb(32, 42, 58)
            };
            pnlLeft.Controls.Add(new Label
            {
                Text = "IZVJEŠTAJI GK",
                Location = new Point(0, 10),
                Width = 192,
                Height = 28,
                ForeColor = Color.FromArgb(100, 130, 180),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });

            // Each tuple is (caption, report kind, y position); the larger step from 112 to 155
            // leaves a gap between the trial-balance entries and the card entries.
            foreach (var (txt, tip, y) in new[]
            {
                ("Bruto bilans konta",      TipRpt.BrutoKonta,     46),
                ("Bruto bilans s analitikom",TipRpt.BrutoAnalitika, 79),
                ("Bruto bilans sintetika",  TipRpt.BrutoSintetika, 112),
                ("Kartica konta",           TipRpt.KarticaKonta,   155),
                ("Kartica analitike",       TipRpt.KarticaAnalitike,188),
                ("Nalozi kumulativno",      TipRpt.NaloziKum,      221),
            })
            {
                var lbl = new Label
                {
                    Text = txt,
                    Location = new Point(0, y),
                    Width = 192,
                    Height = 32,
                    ForeColor = Color.FromArgb(200, 210, 225),
                    Cursor = System.Windows.Forms.Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(14, 0, 0, 0),
                    Font = new Font("Segoe UI", 8.5f),
                    Tag = tip
                };
                // The report kind travels in Tag, so one handler serves every entry; each click
                // re-runs the report with the filters as they stand.
                lbl.Click += (s, e) =>
                {
                    _aktivniRpt = (TipRpt)((Label)s).Tag;
                    PrikaziIzvjestaj();
                };
                // Hover highlight; MouseLeave restores the transparent background so the sidebar
                // colour shows through.
                lbl.MouseEnter += (s, e) =>
                    ((Label)s).BackColor = Color.FromArgb(50, 65, 90);
                lbl.MouseLeave += (s, e) =>
                    ((Label)s).BackColor = Color.Transparent;
                pnlLeft.Controls.Add(lbl);
            }

            // Akcije (dole sidebara)
            int bY = 270;
            // Local function that captures bY and moves it down 32 pixels per button, so the three
            // buttons land at y 270, 302 and 334.
            void AddBtn(string t, Color bg, System.Action act)
            {
                var b = new Button
                {
                    Text = t,
                    Location = new Point(14, bY),
                    Width = 162,
                    Height = 26,
                    BackColor = bg,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 8.5f)
                };
                b.FlatAppearance.BorderSize = 0;
                b.Click += (s, e) => act();
                pnlLeft.Controls.Add(b);
                bY += 32;
            }
            AddBtn("⎙  Print / Preview", Color.FromArgb(60, 100, 160), () => PrintPreview());
            AddBtn("⊡  Export Excel", Color.FromArgb(33, 115, 70), () => ExportExcel());
            AddBtn("⊠  Zatvori", Color.FromArgb(130, 40, 40), () => Close());

            // ── Filter panel ──────────────────────────────────────────────────
            pnlFilter = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.White,
                Padding = new Padding(8, 6, 8, 4)
            };
            // Draws a one-pixel line along the bottom edge to separate the filter panel from the
            // grid.
            pnlFilter.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 225, 235)), 0,
                    pnlFilter.Height - 1, pnlFilter.Width, pnlFilter.Height - 1);

            // Defaults to the current calendar year; if the database call throws, that default
            // stays.
            int godina = DateTime.Today.Year;
            try { godina = NorneRia.Helpers.DatabaseManager.Instance.DohvatiRadnuGodinu(); } catch { }

            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(godina, 1, 1), Width = 100 };
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(godina, 12, 31), Width = 100 };
            txtKontoOd = new SearchLookupBox { Width = 135, Text = "0", Font = new Font("Consolas", 9f) };
            txtKontoDo = new SearchLookupBox { Width = 135, Text = "999999999", Font = new Font("Consolas", 9f) };
            cmbTipAnalitike = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            txtAnalitikaOd = new SearchLookupBox { Width = 100, Text = "0", Font = new Font("Consolas", 9f) };
            txtAnahtikaDo = new SearchLookupBox { Width = 100, Text = "9999999", Font = new Font("Consolas", 9f) };
            lblStatus = new Label { Width = 250, AutoSize = false, Height = 22, ForeColor = Color.FromArgb(80, 80, 80), Font = new Font("Segoe UI", 8f) };

            var btnOsvjezi = new Button
            {
                Text = "⟳  Prikaži",
                Width = 90,
                Height = 26,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f)
            };
            btnOsvjezi.FlatAppearance.BorderSize = 0;
            btnOsvjezi.Click += (s, e) => PrikaziIzvjestaj();

            // The flow is first filled with a flat list only so AddLookupButton can insert each
            // lookup button next to its box; the final layout is rebuilt below.
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            flow.Controls.AddRange(new Control[]
            {
                FL("Od:"), dtpOd, FL("  Do:"), dtpDo,
                FL("  Konto:"), txtKontoOd, FL("–"), txtKontoDo,
                FL("  Tip:"), cmbTipAnalitike,
                FL("  Anal.:"), txtAnalitikaOd, FL("–"), txtAnahtikaDo,
                FL("  "), btnOsvjezi,
                FL("  "), lblStatus
            });
            pnlFilter.Controls.Add(flow);

            // Search buttons on each text
            txtKontoOd.Search = SearchLookupBox.Accounts;
            txtKontoDo.Search = SearchLookupBox.Accounts;
            // The lambda reads _searchType when it runs, not when it is assigned, so a later
            // change of type takes effect without reassigning Search.
            txtAnalitikaOd.Search = q => SearchLookupBox.Analytics(_searchType, q);
            txtAnahtikaDo.Search = q => SearchLookupBox.Analytics(_searchType, q);

            // Each call places a lookup button directly after its box in the flow, which the index
            // lookups below rely on.
            AddLookupButton(flow, txtKontoOd, false);
            AddLookupButton(flow, txtKontoDo, false);
            AddLookupButton(flow, txtAnalitikaOd, true);
            AddLookupButton(flow, txtAnahtikaDo, true);
            // AddLookupButton does not return the button it creates, so each button is taken from
            // the slot right after its box.
            Control kontoFromButton = flow.Controls[flow.Controls.GetChildIndex(txtKontoOd) + 1];
            Control kontoToButton = flow.Controls[flow.Controls.GetChildIndex(txtKontoDo) + 1];
            Control analyticFromButton = flow.Controls[flow.Controls.GetChildIndex(txtAnalitikaOd) + 1];
            Control analyticToButton = flow.Controls[flow.Controls.GetChildIndex(txtAnahtikaDo) + 1];
            // Clear detaches the controls without disposing them, so they can be regrouped into
            // FilterRow panels; the labels from the first pass are discarded and new ones made.
            flow.Controls.Clear();
            flow.Controls.Add(FilterRow(FL("Od:"), dtpOd, FL("Do:"), dtpDo));
            flow.Controls.Add(FilterRow(FL("Konto od:"), txtKontoOd, kontoFromButton, FL("do:"), txtKontoDo, kontoToButton));
            flow.Controls.Add(FilterRow(FL("Tip:"), cmbTipAnalitike, FL("Analitika od:"), txtAnalitikaOd, analyticFromButton, FL("do:"), txtAnahtikaDo, analyticToButton));
            flow.Controls.Add(FilterRow(btnOsvjezi, lblStatus));
            // Changing the type updates _searchType for the analytic searches and resets the
            // search state of both analytic boxes.
            cmbTipAnalitike.SelectedIndexChanged += (s, e) => { _searchType = Tip(); txtAnalitikaOd.ResetSearch(); txtAnahtikaDo.ResetSearch(); };

            // ── Grid ──────────────────────────────────────────────────────────
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(230, 234, 240),
                ColumnHeadersHeight = 26,
                RowTemplate = { Height = 20 },
                Font = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };
            // EnableHeadersVisualStyles is false above, which lets this blue header style show
            // instead of the system theme.
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(24, 95, 165)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = grid.Font,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                SelectionBackColor = Color.FromArgb(214, 229, 248),
                SelectionForeColor = Color.FromArgb(10, 40, 80),
                Padding = new Padding(4, 0, 4, 0)
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(246, 249, 253),
                SelectionBackColor = Color.FromArgb(214, 229, 248)
            };

            var main = new Panel { Dock = DockStyle.Fill };
            main.Controls.Add(grid);
            // WinForms docks controls added later first, so pnlFilter takes the top strip and the
            // grid fills what remains.
            main.Controls.Add(pnlFilter);

            this.Controls.Add(main);
            // Added after main so the sidebar docks first and claims the left edge, leaving the
            // rest of the window to the Fill panel.
            this.Controls.Add(pnlLeft);

            // The combo is filled before the first report so Tip() has a value; the default report
            // kind is NaloziKum.
            Load += (s, e) =>
            {
                PuniTipoveAnalitike();
                PrikaziIzvjestaj();
            };
        }

        /// <summary>
        /// Builds the combo source by hand so an "-- Svi --" row with empty TIP comes first,
        /// followed by the types from the database. Any error is swallowed, which leaves the combo
        /// empty and Tip() returning "".
        /// </summary>
        void PuniTipoveAnalitike()
        {
            try
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("TIP");
                dt.Columns.Add("OPIS");
                dt.Rows.Add("", "-- Svi --");
                // OPIS in the result is built as "TIP - OPIS", so the combo shows the code
                // together with its description.
                DataTable komitenti = DatabaseManager.Instance.IzvrsiUpit("SELECT TIP, TIP+' - '+OPIS AS OPIS FROM dbo.TipKomitenta ORDER BY TIP");
                foreach (DataRow row in komitenti.Rows)
                    dt.Rows.Add(row["TIP"].ToString(), row["OPIS"].ToString());

                cmbTipAnalitike.DataSource = dt;
                cmbTipAnalitike.DisplayMember = "OPIS";
                cmbTipAnalitike.ValueMember = "TIP";
            }
            catch { }
        }

        /// <summary>
        /// One value per sidebar entry; PrikaziIzvjestaj switches on it.
        /// </summary>
        enum TipRpt
        {
            BrutoKonta,
            BrutoAnalitika,
            BrutoSintetika,
            KarticaKonta,
            KarticaAnalitike,
            NaloziKum
        }

        // =====================================================================
        // DOHVAT PODATAKA
        // =====================================================================

        void PrikaziIzvjestaj()
        {
            // Any exception from a report ends up as text in lblStatus rather than as a dialog.
            try
            {
                lblStatus.Text = "Učitavam...";
                // Lets the "Učitavam..." text paint before the blocking query or modal form
                // starts.
                Application.DoEvents();

                // The modal-form cases leave _dtAktivni and the status text untouched, so after
                // such a form closes the label still reads "Učitavam..." and the grid keeps the
                // previous report.
                switch (_aktivniRpt)
                {
                    case TipRpt.BrutoKonta:
                        using (var f = new FrmBrutoBilansErp(dtpOd.Value, dtpDo.Value, txtKontoOd.Text.Trim(), txtKontoDo.Text.Trim()))
                            f.ShowDialog(this);
                        break;
                    case TipRpt.BrutoAnalitika:
                        PrikaziBruto("Bruto bilans s analitikom");
                        break;
                    case TipRpt.BrutoSintetika:
                        PrikaziBrutoSintetika();
                        break;
                    case TipRpt.KarticaKonta:
                        // The account card gets one account only when both bounds are equal; for
                        // example 2000–2000 passes "2000", while 2000–2999 passes "".
                        using (var f = new FrmKarticaKontaErp(txtKontoOd.Text.Trim() == txtKontoDo.Text.Trim() ? txtKontoOd.Text.Trim() : "", dtpOd.Value, dtpDo.Value))
                            f.ShowDialog(this);
                        break;
                    case TipRpt.KarticaAnalitike:
                        using (var f = new FrmKarticaAnalitikeErp(dtpOd.Value, dtpDo.Value, Tip(), txtAnalitikaOd.Text.Trim(), txtKontoOd.Text.Trim(), txtKontoDo.Text.Trim(), txtAnahtikaDo.Text.Trim()))
                            f.ShowDialog(this);
                        break;
                    case TipRpt.NaloziKum:
                        PrikaziNaloziKum();
                        break;
                }
            }
            catch (Exception ex) { lblStatus.Text = "Greška: " + ex.Message; }
        }

        /// <summary>
        /// Auto-sized label with a top margin of 6 so its text lines up with the taller input
        /// controls in a row.
        /// </summary>
        static Label FL(string t) =>
            new Label { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 0, 0) };

        /// <summary>
        /// Maps a null value to DBNull.Value so ADO.NET sends SQL NULL instead of omitting the
        /// parameter value.
        /// </summary>
        static SqlParameter P(string n, object v) => new SqlParameter(n, v ?? DBNull.Value);

        /// <summary>
        /// The analysis flag chooses between the client lookup (filtered by the current Tip()) and
        /// the account lookup. The button click and the box's SearchRequested event both open the
        /// same dialog.
        /// </summary>
        void AddLookupButton(System.Windows.Forms.FlowLayoutPanel parent, SearchLookupBox box, bool analysis)
        {
            var button = new Button { Text = "⌕", Width = 28, Height = 26, Padding = Padding.Empty };
            Action open = () =>
            {
                // using var disposes the dialog when the lambda ends, after its selected row has
                // been read.
                using var dlg = analysis ? FrmLookup.ZaKomitenta(Tip(), box.Text) : FrmLookup.ZaKonto(box.Text);
                // The box is written only when the dialog returns OK with a row; the value is read
                // from column SIFRA for analytics or Konto for accounts and then trimmed.
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.OdabraniRed != null)
                    box.Text = Convert.ToString(dlg.OdabraniRed[analysis ? "SIFRA" : "Konto"]).Trim();
            };
            button.Click += (s, e) => open();
            box.SearchRequested += (s, e) => open();
            parent.Controls.Add(button);
            // The box must already be in parent; the button is moved to the index right after it.
            parent.Controls.SetChildIndex(button, parent.Controls.GetChildIndex(box) + 1);
        }

        /// <summary>
        /// An empty bound becomes "0", and the value is padded with spaces to nine characters. The
        /// SQL range is compared as strings, so bounds 20–29 include account 2500, since "2500"
        /// sorts between "20" and "29".
        /// </summary>
        string KontoOd() => (txtKontoOd.Text.Trim() is "" ? "0" : txtKontoOd.Text.Trim()).PadRight(9);
        string KontoDo() => (txtKontoDo.Text.Trim() is "" ? "999999999" : txtKontoDo.Text.Trim()).PadRight(9);
        /// <summary>
        /// Null-safe at every step: it returns "" before the combo is filled, with nothing
        /// selected, or for the "-- Svi --" entry.
        /// </summary>
        string Tip() => cmbTipAnalitike?.SelectedValue?.ToString().Trim() ?? "";
        /// <summary>
        /// Unlike KontoOd/KontoDo, the account texts pass through unpadded; an analytic bound that
        /// is not an integer, including an empty box, becomes null, and the dates are cut to
        /// midnight.
        /// </summary>
        LedgerFilter CurrentFilter() => new()
        {
            AccountFrom = txtKontoOd.Text.Trim(), AccountTo = txtKontoDo.Text.Trim(),
            From = dtpOd.Value.Date, To = dtpDo.Value.Date, Type = Tip(),
            AnalysisFrom = int.TryParse(txtAnalitikaOd.Text.Trim(), out var a) ? a : null,
            AnalysisTo = int.TryParse(txtAnahtikaDo.Text.Trim(), out var b) ? b : null
        };
        /// <summary>
        /// Loads the trial balance with 4 as the second argument (the synthetic variant passes 1),
        /// runs it through TrialDisplay, then adds summaries with true; the result replaces
        /// _dtAktivni before the grid is rebound.
        /// </summary>
        void PrikaziBruto(string naslov)
        {
            _naslovAktivni = naslov;
            _dtAktivni = ReportSummaries.Add(ReportSummaries.TrialDisplay(LedgerReports.LoadTrial(CurrentFilter(), 4)), true);
            PrikaziUGrid();
        }

        /// <summary>
        /// Same pipeline as PrikaziBruto but with 1 for LoadTrial and false for
        /// ReportSummaries.Add, under a fixed title.
        /// </summary>
        void PrikaziBrutoSintetika()
        {
            _naslovAktivni = "Bruto bilans sintetika";
            _dtAktivni = ReportSummaries.Add(ReportSummaries.TrialDisplay(LedgerReports.LoadTrial(CurrentFilter(), 1)), false);
            PrikaziUGrid();
        }

        void PrikaziKarticaKonta()
        {
            _naslovAktivni = "Kartica konta";
            // Ledger lines for the account range with account and client names joined in. Lines
            // with brnal 0 are taken whatever their date, and the upper date bound is the day
            // after @do, so the whole end day is included. Rows are ordered by account, order
            // number and line number.
            _dtAktivni = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT
    LTRIM(RTRIM(gk.konto))  AS Konto,
    ISNULL(k.opis,'')       AS [Opis konta],
    gk.brnal                AS [Br.nal.],
    gk.rbr                  AS Rbr,
    gk.datnal               AS Datum,
    ISNULL(gk.opis,'')      AS Opis,
    ISNULL(gk.brojdok,'')   AS [Br.dok.],
    gk.TipAnalitike         AS Tip,
    gk.analitika            AS Analitika,
    ISNULL(km.NAZ1,'')      AS [Naziv anal.],
    CAST(gk.duguje    AS decimal(18,2)) AS Duguje,
    CAST(gk.potrazuje AS decimal(18,2)) AS Potrazuje
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k      ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE LTRIM(RTRIM(gk.konto)) BETWEEN @kontoOd AND @kontoDo
  AND (gk.brnal=0 OR gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do))
ORDER BY gk.konto, gk.brnal, gk.rbr",
                P("@od", dtpOd.Value.Date), P("@do", dtpDo.Value.Date),
                P("@kontoOd", KontoOd()), P("@kontoDo", KontoDo()));
            PrikaziUGrid();
        }

        void PrikaziKarticaAnalitike()
        {
            _naslovAktivni = "Kartica analitike";
            int anOd = 0, anDo = 9999999;
            // TryParse writes 0 when parsing fails, so an empty or invalid lower bound means 0.
            int.TryParse(txtAnalitikaOd.Text.Trim(), out anOd);
            // An empty or invalid upper bound falls back to 9999999 instead of the 0 that TryParse
            // leaves.
            if (!int.TryParse(txtAnahtikaDo.Text.Trim(), out anDo)) anDo = 9999999;

            // Same date and brnal-0 rules as the account card. An empty @tip matches every
            // analytic type, and OpisNaloga is joined only to show the order type, with "" when no
            // header exists.
            _dtAktivni = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT
    gk.TipAnalitike         AS Tip,
    gk.analitika            AS Analitika,
    ISNULL(km.NAZ1,'')      AS [Naziv anal.],
    gk.brnal                AS [Br.nal.],
    gk.rbr                  AS Rbr,
    ISNULL(n.TIPNAL,'')     AS TipNal,
    gk.datnal               AS Datum,
    ISNULL(gk.opis,'')      AS Opis,
    ISNULL(gk.brojdok,'')   AS [Br.dok.],
    LTRIM(RTRIM(gk.konto))  AS Konto,
    ISNULL(k.opis,'')       AS [Opis konta],
    CAST(gk.duguje    AS decimal(18,2)) AS Duguje,
    CAST(gk.potrazuje AS decimal(18,2)) AS Potrazuje
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.OpisNaloga n ON n.BRNAL=gk.brnal
LEFT JOIN dbo.Konta k      ON k.konto=gk.konto
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE (@tip='' OR gk.TipAnalitike=@tip)
  AND gk.analitika BETWEEN @analOd AND @analDo
  AND (gk.brnal=0 OR gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do))
ORDER BY gk.TipAnalitike, gk.analitika, gk.brnal, gk.rbr",
                P("@od", dtpOd.Value.Date), P("@do", dtpDo.Value.Date),
                P("@tip", Tip()), P("@analOd", anOd), P("@analDo", anDo));
            PrikaziUGrid();
        }

        void PrikaziNaloziKum()
        {
            _naslovAktivni = "Nalozi kumulativno";
            // One row per order header in the period, excluding BRNAL 0. The left join keeps
            // headers without ledger lines, which show 0 after ISNULL. Saldo is debit minus
            // credit; for example 1500.00 and 1200.00 give 300.00.
            _dtAktivni = DatabaseManager.Instance.IzvrsiUpit(@"
SELECT
    n.BRNAL     AS [Br.nal.],
    n.DATUM     AS Datum,
    n.TIPNAL    AS Tip,
    n.OPIS      AS Opis,
    CAST(ISNULL(SUM(gk.duguje),   0) AS decimal(18,2)) AS Duguje,
    CAST(ISNULL(SUM(gk.potrazuje),0) AS decimal(18,2)) AS Potrazuje,
    CAST(ISNULL(SUM(gk.duguje),0)-ISNULL(SUM(gk.potrazuje),0)
         AS decimal(18,2))                              AS Saldo
FROM dbo.OpisNaloga n
LEFT JOIN dbo.GlavnaKnjiga gk ON gk.brnal=n.BRNAL
WHERE n.BRNAL<>0 AND n.DATUM >= @od AND n.DATUM < DATEADD(day,1,@do)
GROUP BY n.BRNAL,n.DATUM,n.TIPNAL,n.OPIS
ORDER BY n.DATUM,n.BRNAL",
                P("@od", dtpOd.Value.Date), P("@do", dtpDo.Value.Date));
            PrikaziUGrid();
        }

        // =====================================================================
        // HELPER - prikaz u gridu
        // =====================================================================

        void PrikaziUGrid()
        {
            // Tables carrying a bool HasGrandTotal property are shown as they are; any other table
            // with at least one row goes through ReportSummaries.Add, and an empty table is shown
            // without it.
            if (_dtAktivni.ExtendedProperties["HasGrandTotal"] is not bool
                && _dtAktivni.Rows.Count > 0)
                _dtAktivni = ReportSummaries.Add(_dtAktivni, false);

            grid.DataSource = null;
            grid.DataSource = _dtAktivni;

            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (_dtAktivni.Columns[col.Name]?.DataType == typeof(decimal))
                {
                    col.DefaultCellStyle.Format = "N2";
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    col.Width = 95;
                }
                else if (_dtAktivni.Columns[col.Name]?.DataType == typeof(DateTime))
                {
                    col.DefaultCellStyle.Format = "dd.MM.yyyy";
                    col.Width = 82;
                }
            }
            // Must run after binding because it indexes grid.Rows.
            DodajZbiroveUGrid();

            lblStatus.Text = $"Redova: {_dtAktivni.Rows.Count}  ·  " +
                             $"{dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}  ·  " +
                             _naslovAktivni;
        }

        // =====================================================================
        // PRINT PREVIEW
        // =====================================================================

        void PrintPreview()
        {
            // Also catches the state before any grid report has run, when _dtAktivni is still
            // null.
            if (_dtAktivni == null || _dtAktivni.Rows.Count == 0)
            { MessageBox.Show("Prvo prikažite izvještaj."); return; }

            NorneRia.Helpers.ReportPrintHelper.Pregled(
                _dtAktivni,
                _naslovAktivni,
                new[]
                {
                    "Period: " + dtpOd.Value.ToString("dd.MM.yyyy") + " — " + dtpDo.Value.ToString("dd.MM.yyyy"),
                    "Konta: " + txtKontoOd.Text + " — " + txtKontoDo.Text,
                    "Tip: " + Tip()
                },
                this);
        }

        // =====================================================================
        // PRINT
        // =====================================================================

        void IspisiStranicu(object s, System.Drawing.Printing.PrintPageEventArgs e,
            string[] firma, ref int printRow, ref int totalPages)
        {
            // Draws one page for a PrintPage handler. printRow carries the next row index between
            // pages and totalPages counts the pages drawn; both start from the caller's values, so
            // a fresh print needs them at 0. firma is read at indexes 0, 3 and 4, the shape
            // UcitajFirmu returns.
            var g = e.Graphics;
            totalPages++;
            float left = 20, right = 1060, top = 16;

            var fBold = new Font("Segoe UI", 9f, FontStyle.Bold);
            var fSm = new Font("Segoe UI", 7.5f);
            var fTblH = new Font("Segoe UI", 8f, FontStyle.Bold);
            var fCell = new Font("Segoe UI", 8f);
            var fMono = new Font("Consolas", 7.5f);

            // Zaglavlje
            if (!string.IsNullOrEmpty(firma[0]))
                g.DrawString(firma[0], fBold, Brushes.Black, left, top);
            if (!string.IsNullOrEmpty(firma[4]))
                g.DrawString(firma[4], fSm, Brushes.DimGray, left, top + 13);
            g.DrawString(firma[3], fSm, Brushes.DimGray, left, top + 26);

            string gt = _naslovAktivni + "  " +
                        dtpOd.Value.ToString("dd.MM.yyyy") + " – " + dtpDo.Value.ToString("dd.MM.yyyy");
            var hSz = g.MeasureString(gt, fBold);
            g.DrawString(gt, fBold,
                new SolidBrush(Color.FromArgb(24, 95, 165)), right - hSz.Width, top);

            // Skips past the three header lines drawn at offsets 0, 13 and 26.
            top += 48;
            g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), 1.5f), left, top, right, top);
            top += 4;

            // Širine kolona
            int cols = _dtAktivni.Columns.Count;
            float[] cW = new float[cols];
            float tbl = right - left;
            for (int c = 0; c < cols; c++)
            {
                var dc = _dtAktivni.Columns[c];
                // Width weights: decimal 80, date 72, names of six characters or fewer 40, and 110
                // for the rest.
                if (dc.DataType == typeof(decimal)) cW[c] = 80;
                else if (dc.DataType == typeof(DateTime)) cW[c] = 72;
                else if (dc.ColumnName.Length <= 6) cW[c] = 40;
                else cW[c] = 110;
            }
            float total = 0;
            foreach (float w in cW) total += w;
            // Scales the weights to fill the table width of 1040. For example, weights 80, 72, 40
            // and 110 total 302, giving a factor of about 3.44 and widths of about 275.5, 247.9,
            // 137.7 and 378.8.
            float sc = tbl / total;
            for (int c = 0; c < cols; c++) cW[c] *= sc;

            // Running left edges: each column starts where the previous one ends.
            float[] cX = new float[cols]; cX[0] = left;
            for (int c = 1; c < cols; c++) cX[c] = cX[c - 1] + cW[c - 1];

            // Zaglavlje tabele
            g.FillRectangle(new SolidBrush(Color.FromArgb(24, 95, 165)), left, top, right - left, 15);
            for (int c = 0; c < cols; c++)
                g.DrawString(_dtAktivni.Columns[c].ColumnName, fTblH,
                    Brushes.White, cX[c] + 2, top + 2);
            top += 16;

            // Red po red
            int r = printRow;
            for (; r < _dtAktivni.Rows.Count; r++)
            {
                // Past y 690 the page ends; row r has not been drawn yet, so storing it in
                // printRow makes the next page start with it.
                if (top > 690) { e.HasMorePages = true; break; }
                var row = _dtAktivni.Rows[r];
                // Stripes follow the absolute row index, so the alternation continues correctly
                // across page breaks.
                if (r % 2 == 1)
                    g.FillRectangle(new SolidBrush(Color.FromArgb(245, 248, 253)),
                        left, top, right - left, 13);

                for (int c = 0; c < cols; c++)
                {
                    string txt = "";
                    var o = row[c];
                    if (o == DBNull.Value || o == null) txt = "";
                    else if (o is decimal d2) txt = d2.ToString("#,##0.00");
                    else if (o is DateTime dt) txt = dt.ToString("dd.MM.yyyy");
                    else txt = o.ToString();

                    if (_dtAktivni.Columns[c].DataType == typeof(decimal))
                    {
                        // Desna poravnanje za brojeve
                        var sz = g.MeasureString(txt, fMono);
                        // Measured in the monospace font so the figure ends 2 units inside the
                        // column's right edge.
                        g.DrawString(txt, fMono, Brushes.Black, cX[c] + cW[c] - sz.Width - 2, top);
                    }
                    else
                    {
                        // Drops one character at a time until the text fits the column minus 4,
                        // keeping at least two characters; no ellipsis is added.
                        while (txt.Length > 2 && g.MeasureString(txt, fCell).Width > cW[c] - 4)
                            txt = txt.Substring(0, txt.Length - 1);
                        g.DrawString(txt, fCell, Brushes.Black, cX[c] + 2, top);
                    }
                }
                top += 13;
            }
            printRow = r;

            // The footer with the page number and timestamp is drawn only on the last page.
            if (!e.HasMorePages)
            {
                g.DrawLine(new Pen(Color.FromArgb(24, 95, 165), .5f), left, top + 2, right, top + 2);
                top += 6;
                g.DrawString($"Strana {totalPages}  ·  {firma[0]}  ·  {DateTime.Now:dd.MM.yyyy HH:mm}",
                    fSm, Brushes.Gray, left, top);
            }

            // The fonts are created anew for each page, so they are disposed at the end of each
            // call.
            fBold.Dispose(); fSm.Dispose(); fTblH.Dispose(); fCell.Dispose(); fMono.Dispose();
        }

        void DodajZbiroveUGrid()
        {
            // SummaryRowIndices holds grid row positions, which are highlighted in bold on a blue
            // background.
            if (_dtAktivni.ExtendedProperties["SummaryRowIndices"] is int[] indices)
            {
                foreach (int i in indices)
                {
                    grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(220, 234, 248);
                    grid.Rows[i].DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
                }
            }
            // Sorting is turned off so rows keep the positions the summary indices refer to.
            foreach (DataGridViewColumn col in grid.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        void ExportExcel()
        {
            if (_dtAktivni == null || _dtAktivni.Rows.Count == 0)
            { MessageBox.Show("Nema podataka."); return; }
            // Exports the same table and title as the grid, with the period and the generation
            // time as header lines.
            NorneRia.Helpers.ExportHelper.ExportujExcel(
                _dtAktivni, _naslovAktivni,
                new[] { "Period: " + dtpOd.Value.ToString("dd.MM.yyyy") + " - " + dtpDo.Value.ToString("dd.MM.yyyy"),
                        "Generisano: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") });
        }

        string[] UcitajFirmu()
        {
            // Rearranges the header into the five-slot array IspisiStranicu reads: h[0] goes to
            // slot 0, h[2] to slot 3 and h[1] to slot 4, while slots 1 and 2 stay empty.
            var h = NorneRia.Helpers.CompanyReportHeader.Load();
            return new[] { h[0], "", "", h[2], h[1] };
        }
        internal static FlowLayoutPanel FilterRow(params Control[] controls)
        {
            // Auto-sized and non-wrapping, so a group such as a bound with its lookup button stays
            // on one line while the outer flow wraps whole rows.
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 8, 4)
            };
            panel.Controls.AddRange(controls);
            return panel;
        }
    }
}
