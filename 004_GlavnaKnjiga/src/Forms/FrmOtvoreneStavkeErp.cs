/*
 * Lists unsettled general-ledger lines that carry an analytic partner, as of a chosen date and
 * with aging buckets, using the grid and filter panel of the base report form. The constructor
 * builds the filter controls first and then applies any preset type, partner or date.
 * UcitajPodatke runs one parameterized query, narrows rows in memory by the due-date choice, shows
 * them, totals the open amounts into a summary label and attaches a formatter that colours the
 * aging cells. Double-click or Enter on a row opens that posting order and reloads afterwards; F5
 * also reloads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    public class FrmOtvoreneStavkeErp : ReportBase
    {
        private ComboBox cmbTip, cmbStarost;
        private TextBox txtPartner, txtDokument;
        private DateTimePicker dtpDo;
        private Label lblRezime;

        public FrmOtvoreneStavkeErp()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// Presets must follow DodajFiltere because the controls do not exist before it runs.
        /// selectedType is matched as a prefix followed by a space, so "K" selects "K - Kupci" but
        /// not "KD - ...".
        /// </summary>
        public FrmOtvoreneStavkeErp(string selectedType, int? selectedPartner, DateTime? selectedDate)
        {
            this.Text = "Otvorene stavke — ERP";
            // Lets the form's KeyDown see F5 even while the grid has focus.
            KeyPreview = true;
            DodajFiltere();
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OtvoriNalog(); };
            // Suppressing the key stops the grid from also moving to the next row before the order
            // opens.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OtvoriNalog(); } };
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.F5) UcitajPodatke(); };
            if (selectedDate.HasValue) dtpDo.Value = selectedDate.Value;
            if (selectedPartner.HasValue) txtPartner.Text = selectedPartner.Value.ToString();
            if (!string.IsNullOrWhiteSpace(selectedType))
            {
                foreach (var it in cmbTip.Items)
                    if (Convert.ToString(it).StartsWith(selectedType + " ", StringComparison.Ordinal)) { cmbTip.SelectedItem = it; break; }
            }
        }

        private void DodajFiltere()
        {
            pnlFilter.Height = 92;
            pnlFilter.Controls.Clear();
            var red1 = new FlowLayoutPanel { Left = 8, Top = 7, Height = 30, AutoSize = true, WrapContents = false };
            red1.Controls.Add(Lbl("Tip:"));
            cmbTip = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbTip.Items.Add("Svi tipovi");
            // Each item is "TIP - OPIS", or just TIP when the description is empty; DajTip cuts at
            // " - " to get the code back. Any load error is swallowed, which leaves only "Svi
            // tipovi" (no type filter).
            try { foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit("SELECT TIP, ISNULL(OPIS,'') OPIS FROM dbo.TipKomitenta ORDER BY TIP").Rows) { string t = Convert.ToString(r["TIP"]).Trim(), o = Convert.ToString(r["OPIS"]).Trim(); cmbTip.Items.Add(t + (o.Length > 0 ? " - " + o : "")); } } catch { }
            cmbTip.SelectedIndex = 0; red1.Controls.Add(cmbTip); red1.Controls.Add(Gap());
            red1.Controls.Add(Lbl("Partner:")); txtPartner = new TextBox { Width = 220 }; red1.Controls.Add(txtPartner); red1.Controls.Add(Gap());
            red1.Controls.Add(Lbl("Dokument:")); txtDokument = new TextBox { Width = 145 }; red1.Controls.Add(txtDokument);
            var red2 = new FlowLayoutPanel { Left = 8, Top = 42, Height = 30, AutoSize = true, WrapContents = false };
            // The cut-off date defaults to the period end reported by DatabaseManager.
            red2.Controls.Add(Lbl("Knjiženja do:")); dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 105, Value = DatabaseManager.Instance.PeriodDo() }; red2.Controls.Add(dtpDo); red2.Controls.Add(Gap());
            // These texts must equal the Starost values the query produces, apart from "Sve",
            // "Nedospjelo" and "Dospjelo", which UcitajPodatke handles as special cases.
            red2.Controls.Add(Lbl("Dospijeće:")); cmbStarost = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList }; cmbStarost.Items.AddRange(new object[] { "Sve", "Nedospjelo", "Dospjelo", "1-30 dana", "31-60 dana", "61-90 dana", "Preko 90 dana" }); cmbStarost.SelectedIndex = 0; red2.Controls.Add(cmbStarost);
            var btn = new Button { Text = "⟳  Prikaži", AutoSize = true, Height = 25, BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btn.FlatAppearance.BorderSize = 0; btn.Click += (s, e) => UcitajPodatke(); red2.Controls.Add(btn);
            lblRezime = new Label { AutoSize = true, Margin = new Padding(18, 5, 0, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(24,95,165) }; red2.Controls.Add(lblRezime);
            pnlFilter.Controls.Add(red1); pnlFilter.Controls.Add(red2);
        }

        protected override void UcitajPodatke()
        {
            try
            {
                string tip = DajTip(), partner = (txtPartner.Text ?? "").Trim(), dok = (txtDokument.Text ?? "").Trim(), st = cmbStarost.Text;
                DateTime d = dtpDo.Value.Date;
                // Open amount = debit − credit − paid; for example 1000 − 0 − 400 gives 600. Lines
                // within 0.005 of zero are dropped. The due date is valuta, or datnal when valuta
                // is null, and "Dana kašnjenja" counts the days from it to @do, so negative means
                // not yet due. Postings dated up to the end of @do pass, while brnal 0 lines pass
                // regardless of date. A numeric partner text matches the code exactly; any other
                // text is a substring search on both name fields.
                string sql = @"
SELECT gk.brnal AS [Nalog], gk.rbr AS [Rbr], gk.TipAnalitike AS [Tip], gk.analitika AS [Šifra],
       LTRIM(RTRIM(ISNULL(k.NAZ1,'')+' '+ISNULL(k.NAZ2,''))) AS [Partner],
       gk.konto AS [Konto], gk.datnal AS [Datum], gk.brojdok AS [Dokument], gk.opis AS [Opis],
       gk.valuta AS [Valuta],
       CAST(ISNULL(gk.duguje,0) AS decimal(18,2)) AS [Duguje],
       CAST(ISNULL(gk.potrazuje,0) AS decimal(18,2)) AS [Potražuje],
       CAST(ISNULL(gk.Uplaceno,0) AS decimal(18,2)) AS [Plaćeno],
       CAST((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0) AS decimal(18,2)) AS [Otvoreno],
       DATEDIFF(DAY, ISNULL(gk.valuta,gk.datnal), @do) AS [Dana kašnjenja],
       CASE WHEN ISNULL(gk.valuta,gk.datnal) > @do THEN 'Nedospjelo'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do) BETWEEN 0 AND 30 THEN '1-30 dana'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do) BETWEEN 31 AND 60 THEN '31-60 dana'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do) BETWEEN 61 AND 90 THEN '61-90 dana'
            ELSE 'Preko 90 dana' END AS [Starost]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Komitenti k ON k.TIP=gk.TipAnalitike AND k.SIFRA=gk.analitika
WHERE (gk.brnal=0 OR gk.datnal<DATEADD(day,1,@do))
  AND LTRIM(RTRIM(ISNULL(gk.TipAnalitike,''))) NOT IN ('','-')
  AND (@tip='' OR gk.TipAnalitike=@tip)
  AND (@partner='' OR (TRY_CONVERT(int,@partner) IS NOT NULL AND gk.analitika=TRY_CONVERT(int,@partner)) OR (TRY_CONVERT(int,@partner) IS NULL AND (ISNULL(k.NAZ1,'') LIKE @partnerLike OR ISNULL(k.NAZ2,'') LIKE @partnerLike)))
  AND (@dok='' OR ISNULL(gk.brojdok,'') LIKE @dokLike)
  AND (ISNULL(gk.Placeno,0)=0 OR ISNULL(gk.Placeno_Dio,0)=1)
  AND ABS((ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0))-ISNULL(gk.Uplaceno,0))>0.005
ORDER BY ISNULL(gk.valuta,gk.datnal), k.NAZ1, gk.brnal, gk.rbr";
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql, new SqlParameter("@do", d), new SqlParameter("@tip", tip), new SqlParameter("@partner", partner), new SqlParameter("@partnerLike", "%" + partner + "%"), new SqlParameter("@dok", dok), new SqlParameter("@dokLike", "%" + dok + "%"));
                // Clone copies only the schema, so ImportRow can fill a fresh table. "Nedospjelo"
                // keeps negative day counts, "Dospjelo" keeps zero and above, and the bucket
                // choices compare the Starost text.
                if (st != "Sve")
                {
                    var f = dt.Clone();
                    foreach (DataRow r in dt.Rows)
                    {
                        // A null day count is treated as 0, so the row counts as due.
                        int dn = r["Dana kašnjenja"] == DBNull.Value ? 0 : Convert.ToInt32(r["Dana kašnjenja"]);
                        bool ok = st == "Nedospjelo" ? dn < 0 : st == "Dospjelo" ? dn >= 0 : Convert.ToString(r["Starost"]) == st;
                        if (ok) f.ImportRow(r);
                    }
                    dt = f;
                }
                PrikaziUGrid(dt, "Otvorene stavke — trenutno zatvaranje");
                // Column tweaks are guarded because the base class creates the columns from the
                // table.
                if (grid.Columns.Contains("Nalog")) grid.Columns["Nalog"].Frozen = true;
                if (grid.Columns.Contains("Rbr")) grid.Columns["Rbr"].Visible = false;
                if (grid.Columns.Contains("Partner")) grid.Columns["Partner"].Width = 220;
                if (grid.Columns.Contains("Opis")) grid.Columns["Opis"].Width = 220;
                if (grid.Columns.Contains("Dokument")) grid.Columns["Dokument"].Width = 130;
                // For example, 600 open at 5 days and 200 open at −3 days gives Otvoreno 800,
                // Dospjelo 600, Nedospjelo 200. Credit-side lines have negative open amounts and
                // reduce the totals.
                decimal u = 0, dos = 0, nedos = 0;
                foreach (DataRow r in dt.Rows) { decimal o = r["Otvoreno"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Otvoreno"]); u += o; int dn = r["Dana kašnjenja"] == DBNull.Value ? 0 : Convert.ToInt32(r["Dana kašnjenja"]); if (dn >= 0) dos += o; else nedos += o; }
                lblRezime.Text = string.Format("Otvoreno: {0:N2}   ·   Dospjelo: {1:N2}   ·   Nedospjelo: {2:N2} KM", u, dos, nedos);
                // Removing the handler before adding it keeps one subscription across repeated
                // reloads.
                grid.CellFormatting -= ObojiStarost;
                grid.CellFormatting += ObojiStarost;
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Colours both the day-count and Starost cells from the row's day count: green when not
        /// yet due, amber for 0–30 days, red beyond 30, and bold as well beyond 90.
        /// </summary>
        private void ObojiStarost(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || !grid.Columns.Contains("Dana kašnjenja")) return;
            if (grid.Columns[e.ColumnIndex].Name != "Dana kašnjenja" && grid.Columns[e.ColumnIndex].Name != "Starost") return;
            object v = grid.Rows[e.RowIndex].Cells["Dana kašnjenja"].Value;
            if (v == null || v == DBNull.Value) return;
            int d = Convert.ToInt32(v);
            e.CellStyle.ForeColor = d < 0 ? Color.FromArgb(15,109,56) : d <= 30 ? Color.FromArgb(160,110,0) : Color.FromArgb(170,40,40);
            if (d > 90) e.CellStyle.Font = new Font(grid.Font, FontStyle.Bold);
        }

        private string DajTip()
        {
            // Index 0 ("Svi tipovi") and index -1 both return "", which the query reads as all
            // types.
            if (cmbTip.SelectedIndex <= 0) return "";
            string t = cmbTip.Text ?? ""; int i = t.IndexOf(" - ", StringComparison.Ordinal); return (i >= 0 ? t.Substring(0, i) : t).Trim();
        }

        /// <summary>
        /// Only a positive order number opens the posting form, so brnal 0 lines do nothing. Data
        /// is reloaded after the modal dialog closes so that postings changed there show up.
        /// </summary>
        private void OtvoriNalog()
        {
            if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow) return;
            object v = grid.CurrentRow.Cells["Nalog"]?.Value; int nalog;
            if (v == null || !int.TryParse(v.ToString(), out nalog) || nalog <= 0) return;
            try { using (var f = new FrmKnjizenjeNalogaGrid(nalog)) f.ShowDialog(this); UcitajPodatke(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Supplies the filter description lines for the base report: type, partner, the cut-off
        /// date as dd.MM.yyyy, and the due-date choice.
        /// </summary>
        protected override string[] DajFilterInfo() { return new[] { "Tip: " + cmbTip.Text, "Partner: " + txtPartner.Text, "Stanje na dan: " + dtpDo.Value.ToString("dd.MM.yyyy"), "Dospijeće: " + cmbStarost.Text }; }
        private Label Lbl(string t) { return new Label { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 3, 0) }; }
        /// <summary>
        /// An 8-pixel spacer between filter groups in the flow panels.
        /// </summary>
        private Panel Gap() { return new Panel { Width = 8, Height = 1 }; }
    }
}
