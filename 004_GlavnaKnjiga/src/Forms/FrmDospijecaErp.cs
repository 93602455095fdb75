/*
 * Builds an aging report of open ledger balances per partner as of a chosen date. The constructor
 * builds the filter bar first, because the loading and detail code read those controls. Each load
 * runs one grouped SQL query that splits open amounts into due-date buckets. It then shows the
 * result in the grid and sums the totals into a summary label. A double-click on a row opens a
 * detail form for that partner with the same date, and nonzero 90+ cells are drawn in bold red.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
namespace NorneRia.Forms
{
    // Samodovoljni izvještaj – DOSPJEĆA u jednu aging-tabelu + event na dupli klik.
    public class FrmDospijecaErp : ReportBase
    {
        private DateTimePicker dtpNaDan;
        private ComboBox cmbTip;
        private CheckBox chkSamoDospjelo;
        private TextBox txtPartner;
        private Label lblKpi;
        private Font fontBold;
        public FrmDospijecaErp()
        {
            Text = "Dospijeća potraživanja i obaveza";
            DodajFiltere();
            // Row index -1 is the header row, so double-clicking a header does nothing;
            // OtvoriDetalj then reads the grid's current row.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OtvoriDetalj(); };
            // fontBold is created lazily in Grid_CellFormatting, so it may still be null when the
            // form is disposed.
            Disposed += (s, e) => { if (fontBold != null) fontBold.Dispose(); };
        }
        private void DodajFiltere()
        {
            // The height of 76 fits two rows: the flow panel at top 8 and the summary label at top
            // 44.
            pnlFilter.Height = 76; pnlFilter.Controls.Clear();
            var p = new FlowLayoutPanel { Left = 8, Top = 8, Height = 30, AutoSize = true, WrapContents = false };
            p.Controls.Add(Lbl("Na dan:"));
            dtpNaDan = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 105, Value = DatabaseManager.Instance.PeriodDo() };
            p.Controls.Add(dtpNaDan); p.Controls.Add(Gap());

            p.Controls.Add(Lbl("Tip:"));
            // Item 0 means no type filter; DajTip returns an empty string for it.
            cmbTip = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList }; cmbTip.Items.Add("Svi tipovi");
            // Items read "TIP - OPIS", or just TIP when the description is empty. If the query
            // fails, the error is swallowed and only "Svi tipovi" remains.
            try { foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit("SELECT TIP,ISNULL(OPIS,'') OPIS FROM dbo.TipKomitenta ORDER BY TIP").Rows)
            { string t = Convert.ToString(r["TIP"]).Trim(); string o = Convert.ToString(r["OPIS"]).Trim(); cmbTip.Items.Add(t + (o.Length > 0 ? " - " + o : "")); } } catch { }
            cmbTip.SelectedIndex = 0; p.Controls.Add(cmbTip); p.Controls.Add(Gap());

            p.Controls.Add(Lbl("Partner:"));
            txtPartner = new TextBox { Width = 200 }; p.Controls.Add(txtPartner);
            chkSamoDospjelo = new CheckBox { Text = "Samo dospjelo", AutoSize = true, Margin = new Padding(12, 5, 0, 0), Checked = true }; p.Controls.Add(chkSamoDospjelo);
            var btn = new Button { Text = "⟳  Prikaži", AutoSize = true, Height = 25, BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btn.FlatAppearance.BorderSize = 0; btn.Click += (s, e) => UcitajPodatke(); p.Controls.Add(btn);
            lblKpi = new Label { Left = 10, Top = 44, Width = 1100, Height = 24, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(24, 95, 165) };
            pnlFilter.Controls.Add(p); pnlFilter.Controls.Add(lblKpi);
        }
        protected override void UcitajPodatke()
        {
            try
            {
                // Taking Date drops the time of day, so every comparison with @d works on whole
                // days.
                string tip = DajTip(); string partner = (txtPartner.Text ?? "").Trim(); DateTime dana = dtpNaDan.Value.Date;
                // Open amount is duguje minus potrazuje minus Uplaceno, and the due date is
                // valuta, or datnal when valuta is null. For @d = 31.03 and valuta = 01.02,
                // DATEDIFF gives 58, so the amount lands in 31-60; a due date after @d goes to
                // Nedospjelo. Rows with brnal = 0 are kept whatever their date; other rows count
                // only if booked on or before @d. Settled rows are kept only when marked as partly
                // paid, and rows whose open amount is within 0.005 of zero are dropped. With @samo
                // = 1, HAVING keeps only partners whose due total is not about zero. Partners are
                // sorted by the size of that due total.
                string sql = @"
SELECT gk.TipAnalitike AS [Tip], gk.analitika AS [Šifra],
 LTRIM(RTRIM(ISNULL(k.NAZ1,'')+' '+ISNULL(k.NAZ2,''))) AS [Partner],
 CAST(SUM(CASE WHEN ISNULL(gk.valuta,gk.datnal)>@d THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [Nedospjelo],
 CAST(SUM(CASE WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@d) BETWEEN 0 AND 30 THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [0-30],
 CAST(SUM(CASE WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@d) BETWEEN 31 AND 60 THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [31-60],
 CAST(SUM(CASE WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@d) BETWEEN 61 AND 90 THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [61-90],
 CAST(SUM(CASE WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@d)>90 THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [90+],
 CAST(SUM((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0)) AS decimal(18,2)) AS [Ukupno otvoreno],
 CAST(SUM(CASE WHEN ISNULL(gk.valuta,gk.datnal)<=@d THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END) AS decimal(18,2)) AS [Ukupno dospjelo]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Komitenti k ON k.TIP=gk.TipAnalitike AND k.SIFRA=gk.analitika
WHERE (gk.brnal=0 OR gk.datnal<DATEADD(day,1,@d))
 AND LTRIM(RTRIM(ISNULL(gk.TipAnalitike,''))) NOT IN ('','-')
 AND (@tip='' OR gk.TipAnalitike=@tip)
 AND (@partner='' OR ISNULL(k.NAZ1,'') LIKE @pl OR ISNULL(k.NAZ2,'') LIKE @pl OR CONVERT(varchar(20),gk.analitika) LIKE @pl)
 AND (ISNULL(gk.Placeno,0)=0 OR ISNULL(gk.Placeno_Dio,0)=1)
 AND ABS((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0))>0.005
GROUP BY gk.TipAnalitike,gk.analitika,k.NAZ1,k.NAZ2
HAVING (@samo=0 OR ABS(SUM(CASE WHEN ISNULL(gk.valuta,gk.datnal)<=@d THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END))>0.005)
ORDER BY ABS(SUM(CASE WHEN ISNULL(gk.valuta,gk.datnal)<=@d THEN (ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) ELSE 0 END)) DESC, k.NAZ1";
                // An empty partner turns the name filter off through @partner = ''; otherwise @pl
                // wraps the text in % so it matches anywhere in either name or in the code.
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql, new SqlParameter("@d", dana), new SqlParameter("@tip", tip), new SqlParameter("@partner", partner), new SqlParameter("@pl", "%" + partner + "%"), new SqlParameter("@samo", chkSamoDospjelo.Checked ? 1 : 0));
                PrikaziUGrid(dt, "Dospijeća — trenutno stanje zatvaranja");
                if (grid.Columns.Contains("Partner")) grid.Columns["Partner"].Width = 260;
                // D counts DBNull as 0, so a partner with a null bucket adds nothing to the
                // totals.
                decimal nedosp = 0, dosp = 0, preko = 0; foreach (DataRow rw in dt.Rows) { nedosp += D(rw, "Nedospjelo"); dosp += D(rw, "Ukupno dospjelo"); preko += D(rw, "90+"); }
                lblKpi.Text = string.Format("Zatvaranja: trenutno stanje.  Nedospjelo: {0:N2} KM     Dospjelo: {1:N2} KM     Preko 90 dana: {2:N2} KM     Partnera: {3}", nedosp, dosp, preko, dt.Rows.Count);
                // Removing the handler before adding it keeps repeated loads from attaching it
                // more than once.
                grid.CellFormatting -= Grid_CellFormatting; grid.CellFormatting += Grid_CellFormatting;
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }
        private void OtvoriDetalj()
        {
            // If the code cell does not parse as an int, sif stays 0.
            if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow) return; string tip = Convert.ToString(grid.CurrentRow.Cells["Tip"].Value).Trim(); int sif = 0; int.TryParse(Convert.ToString(grid.CurrentRow.Cells["Šifra"].Value), out sif);
            // The detail form gets the same cutoff date and the same MDI parent as this report.
            new FrmOtvoreneStavkeErp(tip, sif, dtpNaDan.Value.Date) { MdiParent = this.MdiParent }.Show();
        }
        private decimal D(DataRow r, string c) { return r[c] != DBNull.Value ? Convert.ToDecimal(r[c]) : 0; }
        private void Grid_CellFormatting(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            // Only nonzero decimal values in the 90+ column are highlighted; a DBNull cell fails
            // the pattern and keeps its default style.
            if (grid.Columns[e.ColumnIndex].Name == "90+" && e.Value is decimal v && v != 0)
            {
                e.CellStyle.ForeColor = Color.FromArgb(170, 40, 40);
                if (fontBold == null) fontBold = new Font(grid.Font, FontStyle.Bold);
                e.CellStyle.Font = fontBold;
            }
        }
        /// <summary>
        /// For example, "K - Kupci" gives "K"; text without " - " is used whole after trimming.
        /// </summary>
        private string DajTip() { if (cmbTip.SelectedIndex <= 0) return ""; string t = cmbTip.Text ?? ""; int i = t.IndexOf(" - ", System.StringComparison.Ordinal); return (i >= 0 ? t.Substring(0, i) : t).Trim(); }
        /// <summary>
        /// The checkbox state becomes either "Samo dospjelo" or "Sve otvoreno", and the date is
        /// written as dd.MM.yyyy.
        /// </summary>
        protected override string[] DajFilterInfo() { return new[] { "Zatvaranja trenutno stanje; knjiženja do: " + dtpNaDan.Value.ToString("dd.MM.yyyy"), "Tip: " + cmbTip.Text, "Partner: " + txtPartner.Text, chkSamoDospjelo.Checked ? "Samo dospjelo" : "Sve otvoreno" }; }
        private Label Lbl(string t) { return new Label { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 3, 0) }; }
        /// <summary>
        /// An empty 8-pixel panel that spaces the filter controls apart.
        /// </summary>
        private Panel Gap() { return new Panel { Width = 8, Height = 1 }; }
    }
}
