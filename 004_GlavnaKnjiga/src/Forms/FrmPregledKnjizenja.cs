/*
 * Lists journal order headers from OpisNaloga for a date range, optionally narrowed by order type
 * and by text or order number, each joined with its line count and debit/credit totals from
 * GlavnaKnjiga. The constructor calls Izgradi once to build the filter row and fill the type list,
 * then hooks the grid so double-click or Enter opens the current order. UcitajPodatke, an override
 * of the ReportBase method, runs the query, shows the rows and sums Duguje and Potrazuje into two
 * labels. Otvori and Novi open FrmKnjizenjeNalogaGrid modally and always reload afterwards, so the
 * totals reflect any edits made in the dialog.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    // Knjižni nalozi: zaglavlja naloga sa zbirom stavki i ERP statusom; otvaranje u GRID unosu.
    public class FrmPregledKnjizenja : ReportBase
    {
        private DateTimePicker dtOd = new DateTimePicker(), dtDo = new DateTimePicker();
        private ComboBox cmbTip = new ComboBox();
        private TextBox txtTekst = new TextBox();
        private Label lblDug = new Label(), lblPot = new Label();

        public FrmPregledKnjizenja()
        {
            Text = "Knjižni nalozi";
            Izgradi();
            // The header row has index -1, so only clicks on data rows open an order.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Otvori(); };
            // SuppressKeyPress stops the grid from moving to the next row on Enter, so Otvori
            // reads the row the user was on.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Otvori(); } };
        }

        private void Izgradi()
        {
            // Whatever ReportBase placed in the filter panel is removed and replaced by a single
            // non-wrapping row 48 pixels high.
            pnlFilter.Height = 48; pnlFilter.Controls.Clear();
            var r1 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            dtOd.Format = DateTimePickerFormat.Short; dtDo.Format = DateTimePickerFormat.Short; dtOd.Width = dtDo.Width = 105;
            // The default range is the working period from DatabaseManager, not the current month.
            dtOd.Value = DatabaseManager.Instance.PeriodOd();
            dtDo.Value = DatabaseManager.Instance.PeriodDo();
            r1.Controls.Add(L("Od:")); r1.Controls.Add(dtOd); r1.Controls.Add(L("Do:")); r1.Controls.Add(dtDo);
            r1.Controls.Add(L("Tip naloga:")); cmbTip.Width = 100; r1.Controls.Add(cmbTip);
            r1.Controls.Add(L("Tekst / broj:")); txtTekst.Width = 220; r1.Controls.Add(txtTekst);
            // Enter in the text box runs the search directly, without pressing the button.
            txtTekst.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; UcitajPodatke(); } };
            var bPrikazi = B("Prikaži F5", Color.FromArgb(24, 95, 165)); bPrikazi.Click += (s, e) => UcitajPodatke(); r1.Controls.Add(bPrikazi);
            var bOtvori = B("Otvori nalog", Color.FromArgb(80, 100, 135)); bOtvori.Click += (s, e) => Otvori(); r1.Controls.Add(bOtvori);
            var bNovi = B("＋ Novi nalog", Color.FromArgb(19, 122, 73)); bNovi.Click += (s, e) => Novi(); r1.Controls.Add(bNovi);
            lblDug.AutoSize = lblPot.AutoSize = true; lblDug.Padding = lblPot.Padding = new Padding(12, 7, 0, 0);
            lblDug.Font = lblPot.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            r1.Controls.Add(lblDug); r1.Controls.Add(lblPot);
            pnlFilter.Controls.Add(r1);
            try
            {
                // The blank first item means "all types"; it sends an empty @tn, which the query
                // treats as no type filter.
                cmbTip.Items.Add("");
                // Types are trimmed and NULL becomes empty, matching how the main query compares
                // TIPNAL. Blank types are skipped so the list has only one empty entry. If this
                // query throws, the empty catch leaves only the blank item and the form still
                // opens.
                foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit("SELECT DISTINCT LTRIM(RTRIM(ISNULL(TIPNAL,''))) TIP FROM dbo.OpisNaloga ORDER BY TIP").Rows)
                    if (Convert.ToString(r[0]) != "") cmbTip.Items.Add(Convert.ToString(r[0]));
            }
            catch { }
        }

        protected override void UcitajPodatke()
        {
            try
            {
                // ERP kolone (STATUS, KREIRAO…) dodaje GRID unos; starije baze ih još nemaju
                bool erp = DatabaseManager.Instance.IzvrsiUpit("SELECT COL_LENGTH('dbo.OpisNaloga','STATUS')").Rows[0][0] != DBNull.Value;
                // The LEFT JOIN to aggregated lines keeps orders that have no lines, with 0 lines
                // and zero amounts. Order 0 is excluded. The upper bound is less than the day
                // after @do, so the whole last day is included even when DATUM holds a time. The
                // status CASE shows a NULL status as posted. Text matches the order number exactly
                // or a substring of Opis or Napomena; for example, "125" finds order 125 and any
                // description containing 125.
                string sql = @"SELECT n.BRNAL [Br.nal.],n.DATUM Datum,ISNULL(n.TIPNAL,'') [Tip nal.],ISNULL(n.OPIS,'') Opis,ISNULL(n.NAPOMENA,'') Napomena,
       ISNULL(s.Stavki,0) Stavki,CAST(ISNULL(s.D,0) AS decimal(18,2)) Duguje,CAST(ISNULL(s.P,0) AS decimal(18,2)) Potrazuje,
       CAST(ISNULL(s.D,0)-ISNULL(s.P,0) AS decimal(18,2)) Razlika" + (erp ? @",
       CASE ISNULL(n.STATUS,'K') WHEN 'N' THEN 'Nacrt' WHEN 'S' THEN 'Storno' ELSE 'Knjižen' END Status,
       ISNULL(n.KREIRAO,'') Kreirao,n.DATUMKREIRANJA Kreirano,ISNULL(n.KNJIZIOKORISNIK,'') [Knjižio],n.DATUMKNJIZENJA [Knjiženo],n.STORNOVEZA [Storno nalog]" : "") + @"
FROM dbo.OpisNaloga n
LEFT JOIN (SELECT brnal,COUNT(*) Stavki,SUM(ISNULL(duguje,0)) D,SUM(ISNULL(potrazuje,0)) P FROM dbo.GlavnaKnjiga GROUP BY brnal) s ON s.brnal=n.BRNAL
WHERE n.BRNAL<>0 AND n.DATUM>=@od AND n.DATUM<DATEADD(day,1,@do)
  AND (@tn='' OR LTRIM(RTRIM(ISNULL(n.TIPNAL,'')))=@tn)
  AND (@txt='' OR CAST(n.BRNAL AS varchar(12))=@txt OR ISNULL(n.OPIS,'') LIKE '%'+@txt+'%' OR ISNULL(n.NAPOMENA,'') LIKE '%'+@txt+'%')
ORDER BY n.BRNAL";
                // Only the date parts are sent. Type and text are trimmed, so a value made only of
                // spaces acts as no filter.
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql, new SqlParameter("@od", dtOd.Value.Date), new SqlParameter("@do", dtDo.Value.Date),
                    new SqlParameter("@tn", cmbTip.Text.Trim()), new SqlParameter("@txt", txtTekst.Text.Trim()));
                decimal d = 0, p = 0;
                // The totals cover only the rows the filter returned, so they change with the
                // filter rather than showing the whole period.
                foreach (DataRow r in dt.Rows) { d += Convert.ToDecimal(r["Duguje"]); p += Convert.ToDecimal(r["Potrazuje"]); }
                PrikaziUGrid(dt, "Knjižni nalozi");
                // The width is set after PrikaziUGrid because the columns exist only once the
                // table is bound.
                if (grid.Columns.Contains("Opis")) grid.Columns["Opis"].Width = 260;
                lblDug.Text = "Duguje: " + d.ToString("N2"); lblPot.Text = "Potražuje: " + p.ToString("N2");
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        private void Otvori()
        {
            if (grid.CurrentRow == null) return;
            int b;
            // "Br.nal." must match the alias in the SELECT. If the cell does not parse as an
            // integer, or the order number is not positive, nothing opens.
            if (!int.TryParse(Convert.ToString(grid.CurrentRow.Cells["Br.nal."].Value), out b) || b <= 0) return;
            using (var f = new FrmKnjizenjeNalogaGrid(b)) f.ShowDialog(this);
            // The reload runs however the dialog was closed, so saved changes or a cancelled edit
            // both end with fresh data.
            UcitajPodatke();
        }

        private void Novi()
        {
            // The constructor without an order number opens the dialog for a new order.
            using (var f = new FrmKnjizenjeNalogaGrid()) f.ShowDialog(this);
            UcitajPodatke();
        }

        protected override string[] DajFilterInfo()
        {
            // Two text lines describe the current filter, with dates formatted as dd.MM.yyyy.
            return new[] { "Period: " + dtOd.Value.ToString("dd.MM.yyyy") + " - " + dtDo.Value.ToString("dd.MM.yyyy"), "Tip naloga: " + cmbTip.Text + "  Tekst: " + txtTekst.Text };
        }

        private Label L(string t) => new Label { Text = t, AutoSize = true, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(3, 6, 0, 0) };
        private Button B(string t, Color c) => new Button { Text = t, AutoSize = true, Height = 28, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
    }
}
