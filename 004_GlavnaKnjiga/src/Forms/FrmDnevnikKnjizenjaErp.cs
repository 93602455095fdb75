/*
 * Shows general-ledger journal lines for a date range in a grid, with optional filters on order
 * type, account prefix, document number and free text. It also totals debit, credit and their
 * difference for the loaded rows. Izgradi puts two filter rows into the base class's pnlFilter and
 * fills the type list. UcitajPodatke runs one parameterised query and passes the resulting table
 * to PrikaziUGrid. Double-click or Enter on a row opens that order in FrmKnjizenjeNalogaGrid and
 * reloads the journal afterwards.
 */
using NorneRia.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace NorneRia.Forms {
    public class FrmDnevnikKnjizenjaErp : ReportBase {
        private DateTimePicker dtOd = new DateTimePicker(), dtDo = new DateTimePicker();
        private ComboBox cmbTip = new ComboBox();
        private TextBox txtKonto = new TextBox(), txtDok = new TextBox(), txtTekst = new TextBox();
        private Label lblDug = new Label(), lblPot = new Label(), lblRazlika = new Label();
        public FrmDnevnikKnjizenjaErp() {
            // KeyPreview lets the form's KeyDown see F5, F2 and Ctrl+F before the focused control
            // does, so these shortcuts work from any filter box or from the grid.
            Text = "Dnevnik knjiženja"; KeyPreview = true; Izgradi();
            grid.CellDoubleClick += (s, e) => Otvori();
            grid.KeyDown += (s, e) => {
                // SuppressKeyPress keeps the grid from also handling Enter as a move to the next
                // row.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Otvori(); }
            };
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; UcitajPodatke(); }
                else if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; KontoLookup(); }
                else if (e.Control && e.KeyCode == Keys.F) { e.SuppressKeyPress = true; txtTekst.Focus(); txtTekst.SelectAll(); }
            };
        }
        private void Izgradi() {
            pnlFilter.Height = 105; pnlFilter.Controls.Clear();
            var r1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false };
            dtOd.Format = DateTimePickerFormat.Short; dtDo.Format = DateTimePickerFormat.Short;
            dtOd.Value = DatabaseManager.Instance.PeriodOd();
            dtDo.Value = DatabaseManager.Instance.PeriodDo();
            r1.Controls.Add(L("Od:")); r1.Controls.Add(dtOd); r1.Controls.Add(L("Do:")); r1.Controls.Add(dtDo);
            r1.Controls.Add(L("Tip naloga:")); cmbTip.Width = 120; cmbTip.DropDownStyle = ComboBoxStyle.DropDownList; r1.Controls.Add(cmbTip);
            r1.Controls.Add(L("Konto:")); txtKonto.Width = 90; r1.Controls.Add(txtKonto);
            var b2 = B("F2", Color.FromArgb(80, 90, 105)); b2.Click += (s, e) => KontoLookup(); r1.Controls.Add(b2);
            var b1 = B("Prikaži F5", Color.FromArgb(24, 95, 165)); b1.Click += (s, e) => UcitajPodatke(); r1.Controls.Add(b1);
            var r2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            r2.Controls.Add(L("Dokument:")); txtDok.Width = 145; r2.Controls.Add(txtDok);
            r2.Controls.Add(L("Tekst:")); txtTekst.Width = 260; r2.Controls.Add(txtTekst);
            Setup(lblDug, "Duguje"); Setup(lblPot, "Potražuje"); Setup(lblRazlika, "Razlika");
            r2.Controls.AddRange(new Control[] { lblDug, lblPot, lblRazlika });
            txtDok.KeyDown += FilterEnter; txtTekst.KeyDown += FilterEnter; txtKonto.KeyDown += FilterEnter;
            // r1 is added last, so with both rows docked to the top it is laid out above r2.
            pnlFilter.Controls.Add(r2); pnlFilter.Controls.Add(r1);
            PuniTipove();
        }
        private void PuniTipove() {
            // Builds its own table with a leading empty entry that stands for all types. Blank
            // types from the database are skipped so that this entry stays the only empty one. Any
            // error is swallowed and leaves the list empty; a null SelectedValue then becomes an
            // empty type, which turns the type filter off.
            try { var t = DatabaseManager.Instance.IzvrsiUpit("SELECT DISTINCT ISNULL(TIPNAL,'') TIP FROM dbo.OpisNaloga ORDER BY TIP"); var d = new DataTable(); d.Columns.Add("TIP"); d.Rows.Add(""); foreach (DataRow r in t.Rows) if (!string.IsNullOrWhiteSpace(Convert.ToString(r[0]))) d.Rows.Add(Convert.ToString(r[0])); cmbTip.DataSource = d; cmbTip.DisplayMember = "TIP"; cmbTip.ValueMember = "TIP"; } catch { }
        }
        /// <summary>
        /// The lookup starts from the current konto text. The konto is replaced, and the journal
        /// reloaded, only on an OK result with a chosen row.
        /// </summary>
        private void KontoLookup() { using (var f = FrmLookup.ZaKonto(txtKonto.Text.Trim())) if (f.ShowDialog(this) == DialogResult.OK && f.OdabraniRed != null) { txtKonto.Text = Convert.ToString(f.OdabraniRed["Konto"]).Trim(); UcitajPodatke(); } }
        protected override void UcitajPodatke() {
            if (dtOd.Value.Date > dtDo.Value.Date) { MessageBox.Show("Datum Od ne može biti poslije datuma Do."); return; }
            try {
                // Each filter is skipped when its parameter is empty. The upper bound is the day
                // after Do, exclusive, so entries on the last day count even if they carry a time
                // part. Konto matches by prefix and the document by substring. The text matches
                // the line description, the order description or the partner name. Rows with brnal
                // 0 are left out.
                string sql = @"SELECT gk.datnal Datum,gk.brnal [Br.nal.],gk.rbr Rbr,ISNULL(n.TIPNAL,'') [Tip nal.],LTRIM(RTRIM(gk.konto)) Konto,ISNULL(k.opis,'') [Naziv konta],ISNULL(gk.TipAnalitike,'-') Tip,ISNULL(gk.analitika,0) Analitika,ISNULL(km.NAZ1,'') [Naziv analitike],ISNULL(gk.brojdok,'') Dokument,ISNULL(gk.opis,'') Opis,gk.valuta Valuta,CAST(ISNULL(gk.duguje,0) AS decimal(18,2)) Duguje,CAST(ISNULL(gk.potrazuje,0) AS decimal(18,2)) Potrazuje FROM dbo.GlavnaKnjiga gk LEFT JOIN dbo.OpisNaloga n ON n.BRNAL=gk.brnal LEFT JOIN dbo.Konta k ON k.konto=gk.konto LEFT JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika WHERE gk.brnal<>0 AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do) AND (@tn='' OR ISNULL(n.TIPNAL,'')=@tn) AND (@ko='' OR LTRIM(RTRIM(gk.konto)) LIKE @ko+'%') AND (@dok='' OR ISNULL(gk.brojdok,'') LIKE '%'+@dok+'%') AND (@txt='' OR ISNULL(gk.opis,'') LIKE '%'+@txt+'%' OR ISNULL(n.OPIS,'') LIKE '%'+@txt+'%' OR ISNULL(km.NAZ1,'') LIKE '%'+@txt+'%') ORDER BY gk.datnal,gk.brnal,gk.rbr";
                var p = new[] { new SqlParameter("@od", dtOd.Value.Date), new SqlParameter("@do", dtDo.Value.Date), new SqlParameter("@tn", cmbTip.SelectedValue == null ? "" : cmbTip.SelectedValue.ToString().Trim()), new SqlParameter("@ko", txtKonto.Text.Trim()), new SqlParameter("@dok", txtDok.Text.Trim()), new SqlParameter("@txt", txtTekst.Text.Trim()) };
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql, p);
                // Totals are summed over all returned rows. ISNULL in the query keeps both columns
                // non-null, so Convert.ToDecimal always gets a number.
                decimal d = 0, k = 0; foreach (DataRow r in dt.Rows) { d += Convert.ToDecimal(r["Duguje"]); k += Convert.ToDecimal(r["Potrazuje"]); }
                // The difference turns red when it exceeds half a cent in either direction. For
                // example, 1000.00 debit and 999.99 credit give 0.01, which shows red, while equal
                // sums show 0.00 in green.
                PrikaziUGrid(dt, "Dnevnik knjiženja"); lblDug.Text = "Duguje: " + d.ToString("N2"); lblPot.Text = "Potražuje: " + k.ToString("N2"); lblRazlika.Text = "Razlika: " + (d - k).ToString("N2"); lblRazlika.ForeColor = Math.Abs(d - k) > 0.005m ? Color.Firebrick : Color.FromArgb(33, 115, 70);
            } catch (Exception ex) { MessageBox.Show("Greška učitavanja dnevnika:\n\n" + ex.Message); }
        }
        /// <summary>
        /// Relies on the grid column being named Br.nal., the alias used in the query. Rows without
        /// a positive order number are ignored. After the modal editor closes, the journal reloads
        /// so edits show.
        /// </summary>
        private void Otvori() { if (grid.CurrentRow == null || grid.CurrentRow.Cells["Br.nal."].Value == null) return; if (int.TryParse(Convert.ToString(grid.CurrentRow.Cells["Br.nal."].Value), out int b) && b > 0) { using (var f = new FrmKnjizenjeNalogaGrid(b)) f.ShowDialog(this); UcitajPodatke(); } }
        private void FilterEnter(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; UcitajPodatke(); } }
        /// <summary>
        /// Returns two lines describing the period, type and konto filters to the base class; the
        /// document and text filters are not included.
        /// </summary>
        protected override string[] DajFilterInfo() { return new[] { "Period: " + dtOd.Value.ToString("dd.MM.yyyy") + " - " + dtDo.Value.ToString("dd.MM.yyyy"), "Tip: " + cmbTip.Text + "  Konto: " + txtKonto.Text }; }
        private Label L(string t) => new Label { Text = t, AutoSize = true, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(3, 6, 0, 0) };
        private Button B(string t, Color c) => new Button { Text = t, AutoSize = true, Height = 28, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
        /// <summary>
        /// Gives each total label a fixed width and its starting text, such as "Duguje: 0,00",
        /// which stays until the first load.
        /// </summary>
        private void Setup(Label l, string t) { l.Width = 170; l.Height = 28; l.Text = t + ": 0,00"; l.Font = new Font("Segoe UI", 9f, FontStyle.Bold); l.TextAlign = ContentAlignment.MiddleLeft; }
    }
}
