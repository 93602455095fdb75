/*
 * Shows a trial balance or closing sheet whose rows come from LedgerReports.LoadTrial. The load
 * uses the date range, the account range and the selected aggregation level. The rows are then
 * filtered in memory by the two checkboxes and passed through ReportSummaries before reaching the
 * grid. Constructor arguments can preset the range once the default controls are built, and F5, F2
 * and F3 reload or open account lookups.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    public class FrmBrutoBilansErp : ReportBase
    {
        /// <summary>
        /// Controls exist from field initialisation and are configured later in Izgradi, so they
        /// are ready before the constructor body runs.
        /// </summary>
        private DateTimePicker dtOd = new DateTimePicker(), dtDo = new DateTimePicker();
        private SearchLookupBox txtOd = new SearchLookupBox(), txtDo = new SearchLookupBox();
        private ComboBox cmbNivo = new ComboBox();
        private CheckBox chkSaldo = new CheckBox(), chkPromet = new CheckBox();
        public FrmBrutoBilansErp() : this(null, null) { }
        /// <summary>
        /// Given values override the defaults Izgradi sets, which is why they are applied after it;
        /// empty account strings keep the 0 and 999999999 defaults.
        /// </summary>
        public FrmBrutoBilansErp(DateTime? from, DateTime? to = null, string accountFrom = "", string accountTo = "")
        {
            Text = "Bruto bilans / Zaključni list"; KeyPreview = true; Izgradi();
            if (from.HasValue) dtOd.Value = from.Value.Date;
            if (to.HasValue) dtDo.Value = to.Value.Date;
            if (accountFrom.Length > 0) txtOd.Text = accountFrom;
            if (accountTo.Length > 0) txtDo.Text = accountTo;
            // KeyPreview lets the form see these keys before the focused control; suppressing the
            // key press keeps it from reaching that control.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; UcitajPodatke(); }
                else if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; KontoLookup(txtOd); }
                else if (e.KeyCode == Keys.F3) { e.SuppressKeyPress = true; KontoLookup(txtDo); }
            };
        }
        private void Izgradi()
        {
            pnlFilter.Height = 110; pnlFilter.Controls.Clear();
            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 100,
                WrapContents = true
            };

            dtOd.Format = DateTimePickerFormat.Short;
            dtDo.Format = DateTimePickerFormat.Short;
            dtOd.Value = DatabaseManager.Instance.PeriodOd();
            dtDo.Value = DatabaseManager.Instance.PeriodDo();

            fp.Controls.Add(L("Od:"));
            fp.Controls.Add(dtOd);

            fp.Controls.Add(L("Do:"));
            fp.Controls.Add(dtDo);

            fp.Controls.Add(L("Konto od:"));
            txtOd.Search = SearchLookupBox.Accounts;
            txtOd.SearchRequested += (s, e) => KontoLookup(txtOd);
            txtOd.Width = 135;
            txtOd.Text = "0";
            fp.Controls.Add(txtOd);

            var b1 = B("⌕", Color.FromArgb(80, 90, 105));
            b1.Click += (s, e) => KontoLookup(txtOd);
            fp.Controls.Add(b1);

            fp.Controls.Add(L("do:"));
            txtDo.Search = SearchLookupBox.Accounts;
            txtDo.SearchRequested += (s, e) => KontoLookup(txtDo);
            txtDo.Width = 135;
            txtDo.Text = "999999999";
            fp.Controls.Add(txtDo);

            var b2 = B("⌕", Color.FromArgb(80, 90, 105));
            b2.Click += (s, e) => KontoLookup(txtDo);
            fp.Controls.Add(b2);

            fp.Controls.Add(L("Nivo:"));

            cmbNivo.Width = 150;
            cmbNivo.DropDownStyle = ComboBoxStyle.DropDownList;
            // LoadTrial receives the selected index, not the text, so reordering these items
            // changes which level is requested.
            cmbNivo.Items.AddRange(new object[]
            {
                "Konto",
                "Sintetika (3)",
                "Grupa (2)",
                "Klasa (1)",
                "Konto + analitika"
            });
            cmbNivo.SelectedIndex = 0;
            fp.Controls.Add(cmbNivo);

            chkSaldo.Text = "Samo sa saldom";
            chkSaldo.AutoSize = true;
            chkSaldo.Padding = new Padding(4, 6, 0, 0);
            fp.Controls.Add(chkSaldo);

            chkPromet.Text = "Samo sa prometom";
            chkPromet.AutoSize = true;
            chkPromet.Padding = new Padding(4, 6, 0, 0);
            fp.Controls.Add(chkPromet);

            var btn = B("Prikaži F5", Color.FromArgb(24, 95, 165));
            btn.Click += (s, e) => UcitajPodatke();
            fp.Controls.Add(btn);
            pnlFilter.Controls.Add(fp);
        }
        private void KontoLookup(SearchLookupBox box)
        {
            // The current box text seeds the lookup. The box changes only when the dialog returns
            // OK with a selected row, and the dialog is disposed either way.
            using (var frm = FrmLookup.ZaKonto(box.Text.Trim()))
                if (frm.ShowDialog(this) == DialogResult.OK && frm.OdabraniRed != null)
                    box.Text = Convert.ToString(frm.OdabraniRed["Konto"]).Trim();
        }
        protected override void UcitajPodatke()
        {
            // Failures are reported in a message box titled with the report name.
            try
            {
                // Only trimmed text and date parts go into the filter; the checkboxes are applied
                // afterwards in Preradi, not in the load.
                var filter = new LedgerFilter();
                filter.AccountFrom = txtOd.Text.Trim();
                filter.AccountTo = txtDo.Text.Trim();
                filter.From = dtOd.Value.Date;
                filter.To = dtDo.Value.Date;

                Preradi(LedgerReports.LoadTrial(filter, cmbNivo.SelectedIndex), "Bruto bilans · " + cmbNivo.Text);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Bruto bilans"); }
        }
        private void Preradi(DataTable raw, string naslov)
        {
            // Clone copies the column layout only; rows that pass both checkbox tests are imported
            // one at a time.
            var dt = raw.Clone();

            foreach (DataRow r in raw.Rows)
            {
                decimal d = Convert.ToDecimal(r["Duguje"]);
                decimal p = Convert.ToDecimal(r["Potrazuje"]);
                // Closing balance is opening plus debit minus credit, e.g. 100 + 0 − 100 = 0,
                // which drops the row when Samo sa saldom is checked.
                decimal saldo = Convert.ToDecimal(r["PocSaldo"]) + d - p;

                if (chkSaldo.Checked && Math.Abs(saldo) < 0.005m) continue;
                // With both boxes checked, a row must pass both tests; amounts under 0.005 in
                // absolute value count as zero.
                if (chkPromet.Checked && Math.Abs(d) < 0.005m && Math.Abs(p) < 0.005m) continue;

                dt.ImportRow(r);
            }

            // The Analitika flag is read from the unfiltered table, while the summary step
            // receives the display form of the filtered rows.
            PrikaziUGrid(
                ReportSummaries.Add(
                    ReportSummaries.TrialDisplay(dt),
                    raw.Columns.Contains("Analitika")),
                naslov);
        }
        protected override string[] DajFilterInfo()
        {
            return new[]
            {
                "Period: " + dtOd.Value.ToString("dd.MM.yyyy") + " - " + dtDo.Value.ToString("dd.MM.yyyy"),
                "Konto: " + txtOd.Text + " - " + txtDo.Text,
                "Nivo: " + cmbNivo.Text
            };
        }

        private Label L(string t) { return new Label { Text = t, AutoSize = true, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(3, 6, 0, 0) }; }

        private Button B(string t, Color c)
        {
            // Shared button style: flat, borderless, white text on the given colour.
            return new Button { Text = t, AutoSize = true, Height = 28, BackColor = c, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
        }
    }
}
