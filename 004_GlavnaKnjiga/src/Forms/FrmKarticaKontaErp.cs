/*
 * Shows the ledger card for one account over a date range, with a running balance on each entry.
 * The constructor picks default dates from the working year and builds the controls; the form then
 * loads at once if an account was passed in. Ucitaj is the single reload path, reached from
 * buttons, Enter, F5, the lookup dialog and the return from a voucher. It first checks the
 * account, then sums an opening balance, then reads the period's entries and adds a running Saldo
 * column. The last result stays in _podaci, _pocetniSaldo and _nazivKonta, and the preview, export
 * and print code reads it from there. The document and text boxes only highlight matching rows and
 * never hide any.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using NorneRia.Helpers;
using ClosedXML.Excel;

namespace NorneRia.Forms
{
    public class FrmKarticaKontaErp : Form
    {
        /// <summary>
        /// Opening balance from the last successful load. It starts at 0 and feeds the summary
        /// label, the export header lines, the Excel sheet and the printed header.
        /// </summary>
        decimal _pocetniSaldo;

        /// <summary>
        /// Start and end of the period. The constructor sets them to January 1 and December 31 of
        /// the working year unless dates are passed in.
        /// </summary>
        readonly DateTimePicker dtOd = new DateTimePicker();
        readonly DateTimePicker dtDo = new DateTimePicker();
        /// <summary>
        /// The trimmed text of this box is the account key in every query and in every report
        /// title.
        /// </summary>
        readonly SearchLookupBox txtKonto = new SearchLookupBox();
        /// <summary>
        /// Highlight filters only: a row that matches them is coloured, and a row that does not
        /// match stays visible.
        /// </summary>
        readonly TextBox txtDokument = new TextBox();
        readonly TextBox txtTekst = new TextBox();

        readonly Label lblNaziv = new Label();
        readonly Label lblPocetno = new Label();
        readonly Label lblDuguje = new Label();
        readonly Label lblPotrazuje = new Label();
        readonly Label lblSaldo = new Label();
        readonly Label lblStatus = new Label();

        readonly DataGridView grid = new DataGridView();

        /// <summary>
        /// Table from the last load, with the extra Saldo column. Each load replaces it with a new
        /// table. Until the first load it has no columns and no rows, which the empty checks in the
        /// export and print code catch.
        /// </summary>
        DataTable _podaci = new DataTable();
        /// <summary>
        /// Account description from the chart of accounts. It is appended to report headers only
        /// when it is not blank.
        /// </summary>
        string _nazivKonta = "";

        /// <summary>
        /// All three arguments are optional. A given from or to date keeps only its date part and
        /// overrides the working-year default.
        /// </summary>
        public FrmKarticaKontaErp(
            string konto = "",
            DateTime? from = null,
            DateTime? to = null)
        {
            Text = "Kartica konta";
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            KeyPreview = true;

            // If setting the icon fails, the form still opens.
            try { AppHelper.PostaviIkonu(this); } catch { }

            // Fallback to the calendar year, used when reading the working year throws.
            int godina = DateTime.Today.Year;

            try
            {
                godina = DatabaseManager.Instance
                    .DohvatiRadnuGodinu();
            }
            catch
            {
            }

            // The defaults are set first so that explicit from/to arguments, applied just below,
            // take priority.
            dtOd.Value = new DateTime(godina, 1, 1);
            dtDo.Value = new DateTime(godina, 12, 31);
            // A null account becomes an empty string, so the Load handler only focuses the box.
            txtKonto.Text = konto ?? "";

            if (from.HasValue)
                dtOd.Value = from.Value.Date;

            if (to.HasValue)
                dtDo.Value = to.Value.Date;

            // The controls must exist before Load fires, because the Load handler reads txtKonto
            // and may call Ucitaj.
            Izgradi();

            // An account passed in loads at once. Otherwise the cursor waits in the account box.
            Load += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(
                    txtKonto.Text))
                    Ucitaj();
                else
                    txtKonto.Focus();
            };

            // KeyPreview, set above, lets this handler see keys before the focused control does,
            // so the shortcuts work from any field.
            KeyDown += Frm_KeyDown;
        }

        /// <summary>
        /// Builds a top toolbar of two rows, a summary strip and the grid, and wires every action
        /// to Ucitaj, OdaberiKonto or OtvoriNalog.
        /// </summary>
        void Izgradi()
        {
            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 6)
            };

            var row1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 38,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };

            row1.Controls.Add(L("Konto:"));
            txtKonto.Search = SearchLookupBox.Accounts;
            // Both committing a choice and asking for a search in the lookup box lead to the same
            // reload and account dialog used elsewhere.
            txtKonto.ChoiceCommitted += (s, e) => Ucitaj();
            txtKonto.SearchRequested += (s, e) => OdaberiKonto();
            txtKonto.Width = 180;
            txtKonto.Font = new Font("Consolas", 10f, FontStyle.Bold);
            // Enter in the account box reloads. SuppressKeyPress keeps the key from reaching the
            // text box itself.
            txtKonto.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F2)
                {
                    e.SuppressKeyPress = true;
                    OdaberiKonto();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Ucitaj();
                }
            };

            row1.Controls.Add(txtKonto);

            // B and L, defined below, give every toolbar button and caption the same look.
            var bKonto = B("⌕ Konto F2",
                Color.FromArgb(80, 90, 105));

            bKonto.Click += (s, e) => OdaberiKonto();
            row1.Controls.Add(bKonto);

            lblNaziv.AutoSize = false;
            lblNaziv.Width = 220;
            lblNaziv.Height = 28;
            lblNaziv.TextAlign =
                ContentAlignment.MiddleLeft;

            lblNaziv.Font = new Font(
                "Segoe UI",
                9f,
                FontStyle.Bold);

            row1.Controls.Add(lblNaziv);
            row1.Controls.Add(L("Od:"));

            dtOd.Format = DateTimePickerFormat.Short;
            dtOd.Width = 100;
            row1.Controls.Add(dtOd);

            row1.Controls.Add(L("Do:"));

            dtDo.Format = DateTimePickerFormat.Short;
            dtDo.Width = 100;
            row1.Controls.Add(dtDo);

            var bUcitaj = B(
                "Prikaži  F5",
                Color.FromArgb(24, 95, 165));

            bUcitaj.Click += (s, e) => Ucitaj();
            row1.Controls.Add(bUcitaj);

            var bPregled = B(
                "Pregled",
                Color.FromArgb(70, 95, 135));

            // Preview, Excel, PDF and print all pass the last loaded table with the header lines
            // from DajExportFilter. The title is read from the account box at click time, while
            // the rows come from the last load.
            bPregled.Click += (s, e) =>
                ReportPrintHelper.Pregled(
                    _podaci,
                    "Kartica konta " + txtKonto.Text.Trim(),
                    DajExportFilter(),
                    this);

            row1.Controls.Add(bPregled);

            var bExcel = B(
                "Excel",
                Color.FromArgb(33, 115, 70));

            bExcel.Click += (s, e) =>
                ExportHelper.ExportujExcel(
                    _podaci,
                    "Kartica konta " + txtKonto.Text.Trim(),
                    DajExportFilter());

            row1.Controls.Add(bExcel);

            var bPdf = B(
                "PDF",
                Color.FromArgb(163, 45, 45));

            bPdf.Click += (s, e) =>
                ExportHelper.ExportujPDF(
                    _podaci,
                    "Kartica konta " + txtKonto.Text.Trim(),
                    DajExportFilter());

            row1.Controls.Add(bPdf);

            var bPrint = B(
                "Štampaj",
                Color.FromArgb(80, 80, 80));

            bPrint.Click += (s, e) =>
                ReportPrintHelper.Stampaj(
                    _podaci,
                    "Kartica konta " + txtKonto.Text.Trim(),
                    DajExportFilter(),
                    this);

            row1.Controls.Add(bPrint);

            top.Controls.Add(row1);

            // The second toolbar row holds the highlight filters and the status line.
            var row2 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                Top = 42,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };

            row2.Controls.Add(L("Označi dokument:"));

            txtDokument.Width = 145;
            row2.Controls.Add(txtDokument);

            row2.Controls.Add(L(" Označi opis:"));

            txtTekst.Width = 260;
            row2.Controls.Add(txtTekst);

            // Enter in either filter box reloads, which reapplies the highlighting.
            txtDokument.KeyDown += FilterEnter;
            txtTekst.KeyDown += FilterEnter;

            var bMark = B(
                "Označi",
                Color.FromArgb(90, 105, 125));

            // Highlighting is only applied inside Ucitaj, so this button simply reloads.
            bMark.Click += (s, e) => Ucitaj();
            row2.Controls.Add(bMark);

            lblStatus.AutoSize = false;
            lblStatus.Width = 430;
            lblStatus.Height = 27;
            lblStatus.TextAlign =
                ContentAlignment.MiddleLeft;

            lblStatus.ForeColor = Color.DimGray;

            row2.Controls.Add(lblStatus);
            top.Controls.Add(row2);

            // Summary strip with opening balance, period totals and closing balance. Ucitaj fills
            // it after each load.
            var summary = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor =
                    Color.FromArgb(245, 248, 252),
                Padding =
                    new Padding(10, 7, 10, 6)
            };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false
            };

            SetupSummary(
                lblPocetno,
                "Početno");

            SetupSummary(
                lblDuguje,
                "Duguje");

            SetupSummary(
                lblPotrazuje,
                "Potražuje");

            SetupSummary(
                lblSaldo,
                "Saldo");

            flow.Controls.AddRange(new Control[]
            {
                lblPocetno,
                lblDuguje,
                lblPotrazuje,
                lblSaldo
            });

            summary.Controls.Add(flow);

            // Read-only, single full-row selection, so CurrentRow always names one voucher for
            // OtvoriNalog.
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode =
                DataGridViewSelectionMode.FullRowSelect;

            grid.RowHeadersVisible = false;
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = Color.White;

            grid.GridColor =
                Color.FromArgb(230, 234, 240);

            grid.ColumnHeadersHeight = 28;
            grid.RowTemplate.Height = 22;

            grid.EnableHeadersVisualStyles = false;

            grid.ColumnHeadersDefaultCellStyle =
                new DataGridViewCellStyle
                {
                    BackColor =
                        Color.FromArgb(24, 95, 165),

                    ForeColor = Color.White,

                    Font = new Font(
                        "Segoe UI",
                        9f,
                        FontStyle.Bold),

                    SelectionBackColor =
                        Color.FromArgb(24, 95, 165)
                };

            grid.DefaultCellStyle =
                new DataGridViewCellStyle
                {
                    Font = grid.Font,

                    SelectionBackColor =
                        Color.FromArgb(214, 229, 248),

                    SelectionForeColor =
                        Color.FromArgb(10, 40, 80),

                    Padding = new Padding(3, 0, 3, 0)
                };

            grid.AlternatingRowsDefaultCellStyle =
                new DataGridViewCellStyle
                {
                    BackColor =
                        Color.FromArgb(247, 249, 252)
                };

            // Double-click and Enter both open the voucher of the selected row.
            grid.CellDoubleClick += (s, e) =>
                OtvoriNalog();

            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    OtvoriNalog();
                }
            };

            // Colours a negative running balance red. The value is parsed from its string form, so
            // null, DBNull and non-numeric cells are left as they are.
            grid.CellFormatting += (s, e) =>
            {
                if (grid.Columns[e.ColumnIndex]
                    .Name == "Saldo" &&
                    e.Value != null &&
                    e.Value != DBNull.Value &&
                    decimal.TryParse(
                        e.Value.ToString(),
                        out decimal saldo) &&
                    saldo < 0)
                {
                    e.CellStyle.ForeColor =
                        Color.Firebrick;
                }
            };

            // The Fill grid is added first and the docked panels after it, so that the toolbar
            // ends up on top, the summary below it, and the grid takes the remaining space.
            Controls.Add(grid);
            Controls.Add(summary);
            Controls.Add(top);
        }

        /// <summary>
        /// Always returns five lines, in this order: account, period, document filter, text filter
        /// and opening balance. A blank filter yields an empty string rather than a shorter array.
        /// The balance uses N2, so an opening balance of 1234.5 prints with two decimals and group
        /// separators according to the current culture.
        /// </summary>
        string[] DajExportFilter()
        {
            return new[]
            {
                "Konto: " +
                    txtKonto.Text.Trim() +
                    (string.IsNullOrWhiteSpace(
                        _nazivKonta)
                        ? ""
                        : " - " + _nazivKonta),

                "Period: " +
                    dtOd.Value.ToString("dd.MM.yyyy") +
                    " - " +
                    dtDo.Value.ToString("dd.MM.yyyy"),

                string.IsNullOrWhiteSpace(
                    txtDokument.Text)
                    ? ""
                    : "Dokument: " +
                      txtDokument.Text.Trim(),

                string.IsNullOrWhiteSpace(
                    txtTekst.Text)
                    ? ""
                    : "Tekst: " +
                      txtTekst.Text.Trim(),

                "Početno: " +
                    _pocetniSaldo.ToString("N2")
            };
        }

        /// <summary>
        /// Shared Enter handler for both filter boxes.
        /// </summary>
        void FilterEnter(
            object sender,
            KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                Ucitaj();
            }
        }

        /// <summary>
        /// The top padding of 6 pixels lines the caption text up with the 28-pixel-high boxes and
        /// buttons beside it.
        /// </summary>
        Label L(string t)
        {
            return new Label
            {
                Text = t,
                AutoSize = true,
                Height = 28,

                TextAlign =
                    ContentAlignment.MiddleLeft,

                Padding =
                    new Padding(3, 6, 0, 0)
            };
        }

        /// <summary>
        /// Flat, borderless button with white text on the given colour. It sizes to its text and
        /// has 4 pixels of horizontal margin.
        /// </summary>
        Button B(string t, Color c)
        {
            return new Button
            {
                Text = t,
                Height = 28,
                AutoSize = true,
                BackColor = c,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,

                Margin =
                    new Padding(
                        4,
                        0,
                        4,
                        0),

                FlatAppearance =
                {
                    BorderSize = 0
                }
            };
        }

        /// <summary>
        /// Gives a summary label a fixed size and a "title: 0,00" placeholder. Ucitaj later
        /// overwrites the text with the same title prefix.
        /// </summary>
        void SetupSummary(
            Label l,
            string title)
        {
            l.AutoSize = false;
            l.Width = 190;
            l.Height = 32;
            l.Text = title + ": 0,00";

            l.TextAlign =
                ContentAlignment.MiddleLeft;

            l.Font = new Font(
                "Segoe UI",
                10f,
                FontStyle.Bold);
        }

        /// <summary>
        /// F2 opens the account lookup, F5 reloads, Ctrl+F jumps to the text filter, and Escape
        /// closes the form.
        /// </summary>
        void Frm_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                e.SuppressKeyPress = true;
                OdaberiKonto();
            }
            else if (e.KeyCode == Keys.F5)
            {
                e.SuppressKeyPress = true;
                Ucitaj();
            }
            else if (e.Control &&
                     e.KeyCode == Keys.F)
            {
                e.SuppressKeyPress = true;

                txtTekst.Focus();
                txtTekst.SelectAll();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// The lookup starts from the current text. Only OK with a selected row replaces the
        /// account and reloads; a cancel leaves the form as it was. The dialog is disposed when the
        /// block ends.
        /// </summary>
        void OdaberiKonto()
        {
            using (var f = FrmLookup.ZaKonto(
                txtKonto.Text.Trim()))
            {
                if (f.ShowDialog(this) ==
                    DialogResult.OK &&
                    f.OdabraniRed != null)
                {
                    txtKonto.Text =
                        Convert.ToString(
                            f.OdabraniRed[
                                "Konto"])
                        .Trim();

                    Ucitaj();
                }
            }
        }

        /// <summary>
        /// Validates the input, checks that the account exists, computes the opening balance and
        /// reads the period's entries. It then builds the running balance, binds the grid,
        /// highlights matches and refreshes the summary. An early return or an exception leaves the
        /// previous grid and totals on screen.
        /// </summary>
        void Ucitaj()
        {
            string konto =
                txtKonto.Text.Trim();

            // With no account, only the status line changes; nothing is queried.
            if (string.IsNullOrWhiteSpace(
                konto))
            {
                lblStatus.Text =
                    "Odaberi konto (F2).";

                return;
            }

            // Only the date parts are compared, so equal dates with different times pass.
            if (dtOd.Value.Date >
                dtDo.Value.Date)
            {
                MessageBox.Show(
                    "Datum Od ne može biti poslije datuma Do.");

                return;
            }
            try
            {
                // Stored codes are trimmed before the comparison, so a code saved with padding
                // still matches the trimmed input.
                var kontoCheck = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT TOP 1 ISNULL(opis,'') AS opis FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k",
                    new SqlParameter("@k", konto));

                // An unknown account stops the load before any balance is computed, and selects
                // the text so that it can be retyped.
                if (kontoCheck.Rows.Count == 0)
                {
                    MessageBox.Show(
                        "Konto '" + konto + "' ne postoji u kontnom planu.",
                        "Kartica konta",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    txtKonto.Focus();
                    txtKonto.SelectAll();

                    return;
                }

                // ISNULL in the query turns a missing description into an empty string rather than
                // DBNull.
                _nazivKonta =
                    Convert.ToString(
                        kontoCheck.Rows[0]["opis"]);

                lblNaziv.Text =
                    _nazivKonta;

                // The opening balance is debit minus credit over entries with voucher number 0, at
                // any date, plus real vouchers dated before the start. For example, an opening
                // entry of 1000 debit and an earlier voucher of 300 credit give 700. The outer
                // ISNULL returns 0 when nothing matches.
                DataTable pocetnoRed =
                    DatabaseManager.Instance
                    .IzvrsiUpit(
                        @"
SELECT CAST(ISNULL(SUM(ISNULL(duguje,0)-ISNULL(potrazuje,0)),0) AS decimal(18,2)) Saldo
FROM dbo.GlavnaKnjiga
WHERE LTRIM(RTRIM(konto))=@k
  AND (brnal=0 OR (brnal<>0 AND datnal<@od))",
                        new SqlParameter(
                            "@k", konto),
                        new SqlParameter(
                            "@od",
                            dtOd.Value.Date));

                // The aggregate always returns one row. The Count check only guards against an
                // empty result.
                _pocetniSaldo =
                    pocetnoRed.Rows.Count == 0
                    ? 0
                    : Convert.ToDecimal(
                        pocetnoRed.Rows[0]
                        ["Saldo"]);

                string dokFilter =
                    txtDokument.Text.Trim();

                string tekstFilter =
                    txtTekst.Text.Trim();

                // Excludes voucher 0, because those entries are already in the opening balance.
                // The end bound is midnight after the "Do" date, so entries with a time part on
                // the last day are still included. The sort by date, voucher and line number fixes
                // the order the running balance follows. The LEFT JOINs keep entries that have no
                // voucher header or partner, and ISNULL blanks the missing names.
                DataTable podaci2 =
                    DatabaseManager.Instance
                    .IzvrsiUpit(
                        @"
SELECT gk.brnal AS [Br.nal.], gk.rbr AS Rbr, gk.datnal AS Datum,
       ISNULL(n.TIPNAL,'') AS [Tip nal.], ISNULL(gk.brojdok,'') AS Dokument,
       ISNULL(gk.opis,'') AS Opis, ISNULL(gk.TipAnalitike,'-') AS Tip,
       ISNULL(gk.analitika,0) AS Analitika, ISNULL(km.NAZ1,'') AS [Naziv analitike],
       CAST(ISNULL(gk.duguje,0) AS decimal(18,2)) AS Duguje,
       CAST(ISNULL(gk.potrazuje,0) AS decimal(18,2)) AS Potrazuje
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.OpisNaloga n ON n.BRNAL=gk.brnal
LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE LTRIM(RTRIM(gk.konto))=@k AND gk.brnal<>0
  AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do)

ORDER BY gk.datnal,gk.brnal,gk.rbr",
                        new SqlParameter("@k", konto),
                        new SqlParameter("@od", dtOd.Value.Date),
                        new SqlParameter("@do", dtDo.Value.Date),
                        new SqlParameter("@dok", dokFilter),
                        new SqlParameter("@tekst", tekstFilter));

                // Clone copies the columns without the rows. Saldo is appended after them, so the
                // copy by index below lines up the columns.
                _podaci = podaci2.Clone();

                _podaci.Columns.Add("Saldo", typeof(decimal));

                // The running balance starts from the opening balance. With an opening of 700 and
                // entries of 200 debit and then 50 credit, Saldo shows 900 and then 850. The
                // totals become 200 and 50, and the closing balance is 850.
                decimal saldo = _pocetniSaldo;
                decimal duguje = 0;
                decimal potrazuje = 0;

                foreach (DataRow r in podaci2.Rows)
                {
                    decimal Duguje = Convert.ToDecimal(r["Duguje"]);
                    decimal Potrazuje = Convert.ToDecimal(r["Potrazuje"]);

                    saldo += Duguje - Potrazuje;
                    duguje += Duguje;
                    potrazuje += Potrazuje;

                    var x = _podaci.NewRow();
                    // Copies every query column by position. Saldo, the last column, is set
                    // separately.
                    for (int i = 0; i < podaci2.Columns.Count; i++)
                        x[i] = r[i];

                    x["Saldo"] = saldo;
                    _podaci.Rows.Add(x);
                }

                // Clearing the source first makes the grid rebuild its columns from the new table.
                grid.DataSource = null;
                grid.DataSource = _podaci;

                // The columns exist only after binding, so formatting has to come after the
                // DataSource assignment.
                FormatGrid();

                // A row matches when its document contains the document filter and its description
                // contains the text filter, both case-insensitive. A blank filter matches every
                // row, and with both filled both must match. For example, the filter "ab" matches
                // a document "xABy".
                foreach (DataGridViewRow gr in grid.Rows)
                {
                    bool f =
                        (dokFilter.Length == 0 ||
                         Convert.ToString(
                             gr.Cells["Dokument"].Value)
                         .IndexOf(
                             dokFilter,
                             StringComparison.OrdinalIgnoreCase) >= 0)
                        &&
                        (tekstFilter.Length == 0 ||
                         Convert.ToString(
                             gr.Cells["Opis"].Value)
                         .IndexOf(
                             tekstFilter,
                             StringComparison.OrdinalIgnoreCase) >= 0);

                    // Without this guard, blank filters would make every row match and tint the
                    // whole grid.
                    if ((dokFilter.Length > 0 || tekstFilter.Length > 0) && f)
                    {
                        gr.DefaultCellStyle.BackColor =
                            Color.FromArgb(
                                255,
                                244,
                                185);
                    }
                }

                lblPocetno.Text =
                    "Početno: " +
                    _pocetniSaldo.ToString(
                        "N2");

                lblDuguje.Text =
                    "Duguje: " +
                    duguje.ToString(
                        "N2");

                lblPotrazuje.Text =
                    "Potražuje: " +
                    potrazuje.ToString(
                        "N2");

                lblSaldo.Text =
                    "Saldo: " +
                    saldo.ToString(
                        "N2");

                // A negative closing balance is shown in red, the same as the negative Saldo cells
                // in the grid.
                lblSaldo.ForeColor =
                    saldo < 0
                    ? Color.Firebrick
                    : Color.FromArgb(
                        24,
                        95,
                        165);

                // The count covers all loaded rows, highlighted or not.
                lblStatus.Text =
                    "Redova: " +
                    _podaci.Rows.Count +
                    "   •   dvoklik/Enter = otvori nalog";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Greška učitavanja kartice konta:\n\n" +
                    ex.Message,
                    "Kartica konta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sorting is switched off because the running Saldo depends on the query order; a
        /// re-sorted grid would show balances out of sequence. Amounts are right-aligned with N2
        /// and dates use dd.MM.yyyy. Freezing Datum also freezes every column to its left, which
        /// holds the voucher number, the line number and the date still while scrolling sideways.
        /// </summary>
        void FormatGrid()
        {
            foreach (
                DataGridViewColumn c
                in grid.Columns)
            {
                c.SortMode =
                    DataGridViewColumnSortMode
                    .NotSortable;

                if (c.Name == "Duguje" ||
                    c.Name == "Potrazuje" ||
                    c.Name == "Saldo")
                {
                    c.DefaultCellStyle.Format =
                        "N2";

                    c.DefaultCellStyle.Alignment =
                        DataGridViewContentAlignment
                        .MiddleRight;

                    c.Width = 110;
                }
                else if (c.Name == "Datum")
                {
                    c.DefaultCellStyle.Format =
                        "dd.MM.yyyy";

                    c.Width = 90;
                }

                else if (c.Name == "Opis")
                {
                    c.Width = 260;
                }
                else if (c.Name == "Naziv analitike")
                {
                    c.Width = 200;
                }

                else if (c.Name == "Dokument")
                {
                    c.Width = 130;
                }

                else if (c.Name == "Br.nal." ||
                         c.Name == "Rbr" ||
                         c.Name == "Analitika")
                {
                    c.Width = 72;
                }
                else
                {
                    c.Width = 90;
                }
            }

            if (grid.Columns.Contains(
                "Br.nal."))
                grid.Columns["Br.nal."].Frozen =
                    true;

            if (grid.Columns.Contains(
                "Datum"))
                grid.Columns["Datum"].Frozen =
                    true;
        }

        /// <summary>
        /// Reads the voucher number of the selected row. A missing, non-numeric or non-positive
        /// value does nothing. The voucher opens modally, and the card reloads afterwards so that
        /// edits show in the balances.
        /// </summary>
        void OtvoriNalog()
        {
            if (grid.CurrentRow == null ||
                grid.CurrentRow.Cells[
                    "Br.nal."].Value == null)
            {
                return;
            }

            if (!int.TryParse(
                    grid.CurrentRow.Cells[
                        "Br.nal."]
                    .Value
                    .ToString(),
                    out int brnal) ||
                brnal <= 0)
            {
                return;
            }

            using (var f =
                new FrmKnjizenjeNalogaGrid(
                    brnal))
            {
                f.ShowDialog(this);
            }

            Ucitaj();
        }

        /// <summary>
        /// Writes the loaded table to an .xlsx file with ClosedXML. The default file name joins the
        /// account and today's date as yyyyMMdd.
        /// </summary>
        void ExportExcel()
        {
            if (_podaci == null ||
                _podaci.Rows.Count == 0)
            {
                MessageBox.Show(
                    "Nema podataka za export.");

                return;
            }

            using (var dlg =
                new SaveFileDialog
                {
                    Filter =
                        "Excel (*.xlsx)|*.xlsx",

                    FileName =
                        "Kartica_" +
                        txtKonto.Text.Trim() +
                        "_" +
                        DateTime.Now.ToString(
                            "yyyyMMdd") +
                        ".xlsx"
                })
            {
                // Cancelling the save dialog leaves everything as it was.
                if (dlg.ShowDialog(this) !=
                    DialogResult.OK)
                {
                    return;
                }

                try
                {
                    using (var wb =
                        new XLWorkbook())
                    {
                        var ws =
                            wb.Worksheets.Add(
                                "Kartica konta");

                        // The first three rows hold the title, the period and the opening balance.
                        // Row 4 stays empty, and the table starts at row 5.
                        ws.Cell(1, 1).Value =
                            "KARTICA KONTA " +
                            txtKonto.Text
                            .Trim() +
                            " - " +
                            _nazivKonta;

                        ws.Cell(2, 1).Value =
                            "Period: " +
                            dtOd.Value
                            .ToString(
                                "dd.MM.yyyy") +
                            " - " +
                            dtDo.Value
                            .ToString(
                                "dd.MM.yyyy");

                        ws.Cell(3, 1).Value =
                            "Početno: " +
                            _pocetniSaldo
                            .ToString(
                                "N2");

                        // The table is inserted from _podaci, so it has the same columns the grid
                        // shows, Saldo included.
                        ws.Cell(5, 1)
                          .InsertTable(
                              _podaci,
                              "Kartica",
                              true);

                        ws.Columns()
                          .AdjustToContents();

                        wb.SaveAs(
                            dlg.FileName);
                    }

                    lblStatus.Text =
                        "Excel snimljen: " +
                        Path.GetFileName(
                            dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Excel export nije uspio:\n" +
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a landscape PrintDocument and shows it in a maximized preview. The row index idx
        /// is captured by both handlers, so each page continues where the previous one stopped.
        /// </summary>
        void PrintPreview()
        {
            if (_podaci == null ||
                _podaci.Rows.Count == 0)
            {
                MessageBox.Show(
                    "Nema podataka za štampu.");

                return;
            }

            var doc =
                new PrintDocument();

            doc.DefaultPageSettings.Landscape =
                true;

            int idx = 0;

            // Resets the row index at the start of every print run. A second run, such as printing
            // from the preview, starts again at the first row.
            doc.BeginPrint +=
                (s, e) =>
                {
                    idx = 0;
                };

            doc.PrintPage +=
                (s, e) =>
                {
                    PrintPage(
                        e,
                        ref idx);
                };

            using (var dlg =
                new PrintPreviewDialog
                {
                    Document = doc,

                    WindowState =
                        FormWindowState
                        .Maximized,

                    Text =
                        "Kartica konta - Print Preview"
                })
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Draws one page and advances idx past the rows it printed. Each page repeats the title,
        /// the period line and the column header.
        /// </summary>
        void PrintPage(
            PrintPageEventArgs e,
            ref int idx)
        {
            Graphics g = e.Graphics;

            float y = 25;

            float left = 35;

            using (var headerFont =
                new Font(
                    "Segoe UI",
                    12,
                    FontStyle.Bold))
            {
                g.DrawString(
                    "KARTICA KONTA " +
                    txtKonto.Text.Trim() +
                    " - " +
                    _nazivKonta,
                    headerFont,
                    Brushes.Black,
                    left,
                    y);
            }

            y += 25;

            using (var smallFont =
                new Font(
                    "Segoe UI",
                    8.5f))
            {
                g.DrawString(
                    "Period: " +
                    dtOd.Value.ToString(
                        "dd.MM.yyyy") +
                    " - " +
                    dtDo.Value.ToString(
                        "dd.MM.yyyy") +
                    "    Početno: " +
                    _pocetniSaldo.ToString(
                        "N2"),
                    smallFont,
                    Brushes.DimGray,
                    left,
                    y);
            }

            y += 24;

            // A fixed subset of columns printed in this order, looked up by name in _podaci. The
            // widths below add up to 850, the width of the header band.
            string[] cols =
            {
                "Datum",
                "Br.nal.",
                "Dokument",
                "Opis",
                "Tip",
                "Analitika",
                "Duguje",
                "Potrazuje",
                "Saldo"
            };

            float[] widths =
            {
                75,
                55,
                95,
                260,
                40,
                65,
                85,
                85,
                90
            };

            float x = left;

            using (var hdr =
                new Font(
                    "Segoe UI",
                    8,
                    FontStyle.Bold))
            {
                for (int i = 0;
                     i < cols.Length;
                     i++)
                {
                    g.DrawString(
                        cols[i],
                        hdr,
                        Brushes.White,
                        x + 2,
                        y + 2);

                    x += widths[i];
                }
            }

            // Header band 16 pixels high across the full 850 width of the columns.
            g.FillRectangle(
                new SolidBrush(
                    Color.FromArgb(
                        24,
                        95,
                        165)),
                left,
                y,
                850,
                16);

            x = left;

            // Column titles in white on the band.
            using (var hdr =
                new Font(
                    "Segoe UI",
                    8,
                    FontStyle.Bold))
            {
                for (int i = 0;
                     i < cols.Length;
                     i++)
                {
                    g.DrawString(
                        cols[i],
                        hdr,
                        Brushes.White,
                        x + 2,
                        y + 2);

                    x += widths[i];
                }
            }

            // With the headers ending here, rows start at y 92 and step 14 while y stays below
            // 730, which gives 46 rows on each page.
            y += 18;

            using (var itemFont =
                new Font(
                    "Segoe UI",
                    7.5f))
            using (var numFont =
                new Font(
                    "Consolas",
                    7.5f))
            {
                while (
                    idx <
                    _podaci.Rows.Count &&
                    y < 730)
                {
                    DataRow row =
                        _podaci.Rows[idx];

                    x = left;

                    for (int i = 0;
                         i < cols.Length;
                         i++)
                    {
                        object val =
                            row[cols[i]];

                        // DBNull prints as empty, dates as dd.MM.yyyy, decimals with N2, and
                        // anything else through ToString.
                        string s =
                            val ==
                            DBNull.Value
                            ? ""
                            : val is DateTime
                            ? ((DateTime)val)
                                .ToString(
                                    "dd.MM.yyyy")
                            : val is decimal
                            ? ((decimal)val)
                                .ToString(
                                    "N2")
                            : val.ToString();

                        // Amounts use the fixed-width font so the digits line up down the column.
                        Font f =
                            cols[i] == "Duguje" ||
                            cols[i] == "Potrazuje" ||
                            cols[i] == "Saldo"
                            ? numFont
                            : itemFont;

                        // Descriptions are cut to 50 characters so they fit the 260-pixel column.
                        if (cols[i] == "Opis" &&
                            s.Length > 50)
                        {
                            s =
                                s.Substring(
                                    0,
                                    50);
                        }

                        g.DrawString(
                            s,
                            f,
                            Brushes.Black,
                            x + 2,
                            y);

                        x += widths[i];
                    }

                    y += 14;
                    idx++;
                }
            }

            // Another page is requested while rows remain. The preview then calls PrintPage again
            // with the advanced idx.
            e.HasMorePages =
                idx <
                _podaci.Rows.Count;
        }
    }
}
