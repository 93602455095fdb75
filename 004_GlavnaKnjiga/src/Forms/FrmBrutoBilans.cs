/*
 * Builds a per-account trial-balance grid for a date range and an account range. One grouped SQL
 * query returns the opening debit, credit and balance from brnal 0 entries, plus debit and credit
 * turnover for the period. It also returns a closing Saldo equal to the opening balance plus the
 * period net. Postings that are neither opening entries nor dated inside the period count in no
 * column. When the checkbox is on, a HAVING clause is appended to the query text; each load then
 * reapplies column widths and the colouring of the last column.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Bruto bilans konta — PS, Promet, Saldo per konto u periodu.
    /// </summary>
    public class FrmBrutoBilans : ReportBase
    {
        /// <summary>
        /// Both ends are sent as dates only, and BETWEEN includes both boundary days.
        /// </summary>
        DateTimePicker dtpOd, dtpDo;
        /// <summary>
        /// Account bounds are compared as strings, e.g. from 2 to 3 matches 20 and 2999 but not 30.
        /// </summary>
        TextBox txtKontoOd, txtKontoDo;
        /// <summary>
        /// Checked by default, so the first load hides accounts without turnover in the period.
        /// </summary>
        CheckBox chkSamoAktivna;

        public FrmBrutoBilans()
        {
            Text = "Bruto bilans konta";
            DodajFiltere();
        }

        void DodajFiltere()
        {
            pnlFilter.Controls.Clear();
            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true
            };

            fp.Controls.Add(Lbl("Period od:"));
            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DatabaseManager.Instance.PeriodOd(), Width = 100 };
            fp.Controls.Add(dtpOd);
            fp.Controls.Add(Gap());

            fp.Controls.Add(Lbl("do:"));
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DatabaseManager.Instance.PeriodDo(), Width = 100 };
            fp.Controls.Add(dtpDo);
            fp.Controls.Add(Gap());

            fp.Controls.Add(Lbl("Konto od:"));
            txtKontoOd = new TextBox { Width = 80, Text = "" };
            fp.Controls.Add(txtKontoOd);
            fp.Controls.Add(Gap());

            fp.Controls.Add(Lbl("do:"));
            // Default upper bound; blank input falls back to the same text at query time.
            txtKontoDo = new TextBox { Width = 80, Text = "zzzzzzzzz" };
            fp.Controls.Add(txtKontoDo);
            fp.Controls.Add(Gap());

            chkSamoAktivna = new CheckBox { Text = "Samo s prometom", Checked = true, AutoSize = true };
            fp.Controls.Add(chkSamoAktivna);
            fp.Controls.Add(Gap());

            var btn = new Button
            {
                Text = "⟳  Osvježi",
                AutoSize = true,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) => UcitajPodatke();
            fp.Controls.Add(btn);

            pnlFilter.Controls.Add(fp);
        }

        protected override void UcitajPodatke()
        {
            lblStatus.Text = "Učitavam...";
            try
            {
                // The optional HAVING keeps an account only if its period net, debit or credit
                // turnover is non-zero. An account with only an opening balance, e.g. PS Saldo 500
                // and no postings in the period, drops out.
                var sql = @"
SELECT
    gk.konto                                                        AS [Konto],
    k.opis                                                          AS [Naziv konta],
    SUM(CASE WHEN gk.brnal=0 THEN gk.duguje   ELSE 0 END)           AS [PS Duguje],
    SUM(CASE WHEN gk.brnal=0 THEN gk.potrazuje ELSE 0 END)         AS [PS Potražuje],
    SUM(CASE WHEN gk.brnal=0
             THEN gk.duguje-gk.potrazuje ELSE 0 END)               AS [PS Saldo],
    SUM(CASE WHEN gk.brnal<>0
              AND gk.datnal BETWEEN @od AND @do
             THEN gk.duguje   ELSE 0 END)                          AS [Promet D],
    SUM(CASE WHEN gk.brnal<>0
              AND gk.datnal BETWEEN @od AND @do
             THEN gk.potrazuje ELSE 0 END)                         AS [Promet P],
    SUM(CASE WHEN gk.brnal=0
             THEN gk.duguje-gk.potrazuje ELSE 0 END)
  + SUM(CASE WHEN gk.brnal<>0
              AND gk.datnal BETWEEN @od AND @do
             THEN gk.duguje-gk.potrazuje ELSE 0 END)               AS [Saldo]
FROM dbo.GlavnaKnjiga gk
INNER JOIN dbo.Konta k ON k.konto = gk.konto
WHERE gk.konto BETWEEN @kontoOd AND @kontoDo
GROUP BY gk.konto, k.opis
" + (chkSamoAktivna.Checked ? @"
HAVING ABS(SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do THEN gk.duguje-gk.potrazuje ELSE 0 END)) > 0
    OR  SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do THEN gk.duguje    ELSE 0 END) > 0
    OR  SUM(CASE WHEN gk.brnal<>0 AND gk.datnal BETWEEN @od AND @do THEN gk.potrazuje ELSE 0 END) > 0" : "") + @"
ORDER BY gk.konto";

                // Blank account bounds become 0 and the default upper bound, so an empty field
                // never narrows the range.
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql,
                    new SqlParameter("@od", dtpOd.Value.Date),
                    new SqlParameter("@do", dtpDo.Value.Date),
                    new SqlParameter("@kontoOd", string.IsNullOrWhiteSpace(txtKontoOd.Text) ? "0" : txtKontoOd.Text.Trim()),
                    new SqlParameter("@kontoDo", string.IsNullOrWhiteSpace(txtKontoDo.Text) ? "zzzzzzzzz" : txtKontoDo.Text.Trim()));

                PrikaziUGrid(dt, "Bruto bilans konta");

                // Widths rely on the SELECT's column order: Konto, then Naziv konta, then the six
                // amount columns.
                if (grid.Columns.Count > 0)
                {
                    grid.Columns[0].Width = 80;
                    grid.Columns[1].Width = 220;
                    for (int i = 2; i < grid.Columns.Count; i++)
                        grid.Columns[i].Width = 110;
                }

                // Boja Saldo kolone — negativna crvena, pozitivna zelena
                grid.CellFormatting -= ObojiSaldo;
                // Removing before adding keeps exactly one handler attached however many times the
                // report is reloaded.
                grid.CellFormatting += ObojiSaldo;
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Colours the last column, Saldo, red when negative and green otherwise; cells whose value
        /// is not a decimal, such as DBNull, keep the default colour.
        /// </summary>
        private void ObojiSaldo(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == grid.Columns.Count - 1 && e.Value is decimal v)
            {
                e.CellStyle.ForeColor = v < 0
                    ? Color.FromArgb(163, 45, 45)
                    : Color.FromArgb(15, 109, 56);
            }
        }

        /// <summary>
        /// Echoes the raw text of the account boxes, not the defaults substituted for blank input.
        /// </summary>
        protected override string[] DajFilterInfo() => new[]
        {
            $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}",
            $"Konto: {txtKontoOd.Text} – {txtKontoDo.Text}"
        };

        Label Lbl(string t) => new Label
        { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        Panel Gap() => new Panel { Width = 8, Height = 1 };
    }
}
