/*
 * Shows the ledger card for one analytic account: the user picks a type and an account from
 * filters, and the grid lists that account's postings in a date range with a running balance. The
 * type combo is filled from the distinct types in the general ledger, and each type change reloads
 * the account combo from the partner table. Loading runs two queries. The first gives the opening
 * balance before the period, and the second returns the period rows with a balance column that
 * starts from it. The grid, status label and display helpers come from the base report form.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Report form that builds its filter panel in the constructor and supplies its own load and
    /// filter-description overrides.
    /// </summary>
    public class FrmKarticaKomitenta : ReportBase
    {
        private ComboBox        cmbTip;
        private ComboBox        cmbAnalitika;
        /// <summary>
        /// Inclusive start and end of the period; only the date part of each value is sent to SQL.
        /// </summary>
        private DateTimePicker  dtpOd, dtpDo;
        private Label           lblNaziv;

        // Tipovi koji imaju smislene komitente
        private static readonly string[] TIP_S_KOMITENTIMA =
            { "K", "F", "U", "-", "H", "C", "M", "S", "T", "V" };

        public FrmKarticaKomitenta()
        {
            Text = "Kartica analitike";
            DodajFiltere();
        }

        private void DodajFiltere()
        {
            // The panel is cleared and enlarged to hold two flow rows: type, account and name on
            // top, then the period and the show button below.
            pnlFilter.Height = 86;
            pnlFilter.Controls.Clear();

            var row1 = new FlowLayoutPanel
            {
                Left = 8, Top = 6, Height = 28,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true, WrapContents = false,
            };

            row1.Controls.Add(Lbl("Tip analitike:"));
            cmbTip = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // The type list is filled before its SelectedIndexChanged handler is attached, so the
            // fill itself raises no reload through the event.
            PuniFiltarTip();
            cmbTip.SelectedIndexChanged += (s,e) => PuniAnalitikaCombo();
            row1.Controls.Add(cmbTip);
            row1.Controls.Add(Gap());

            row1.Controls.Add(Lbl("Analitika:"));
            cmbAnalitika = new ComboBox { Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbAnalitika.SelectedIndexChanged += (s,e) => AzurirajNaziv();
            row1.Controls.Add(cmbAnalitika);

            // Gumb za lookup
            var btnLookup = new Button
            {
                Text      = "...",
                Width     = 26,
                Height    = 24,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 238, 250),
                Font      = new Font("Segoe UI", 7.5f),
            };
            btnLookup.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 230);
            btnLookup.Click += (s,e) =>
            {
                // Only a single-character type is passed to the lookup as a restriction; otherwise
                // null is passed.
                string tip = cmbTip.SelectedValue?.ToString().Trim() ?? "";
                var dlg = FrmLookup.ZaKomitenta(tip.Length == 1 ? tip : null, "");
                if (dlg.ShowDialog() != DialogResult.OK || dlg.OdabraniRed == null) return;
                // The chosen code is matched against the combo's bound rows by SIFRA. If no row
                // matches, the current selection stays as it was.
                int traženaS = Convert.ToInt32(dlg.OdabraniRed["SIFRA"]);
                foreach (object row in cmbAnalitika.Items)
                    if (row is DataRowView rv && Convert.ToInt32(rv["SIFRA"]) == traženaS)
                    { cmbAnalitika.SelectedItem = rv; break; }
            };
            row1.Controls.Add(btnLookup);
            row1.Controls.Add(Gap());

            lblNaziv = new Label
            {
                AutoSize      = true,
                ForeColor     = Color.FromArgb(24, 95, 165),
                TextAlign     = ContentAlignment.MiddleLeft,
                Font          = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
            row1.Controls.Add(lblNaziv);

            var row2 = new FlowLayoutPanel
            {
                Left = 8, Top = 38, Height = 28,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true, WrapContents = false,
            };

            row2.Controls.Add(Lbl("Period od:"));
            // Both pickers start at the period that DatabaseManager reports.
            dtpOd = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Value  = DatabaseManager.Instance.PeriodOd(),
                Width  = 100,
            };
            row2.Controls.Add(dtpOd);
            row2.Controls.Add(Gap());

            row2.Controls.Add(Lbl("do:"));
            dtpDo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Value  = DatabaseManager.Instance.PeriodDo(),
                Width  = 100,
            };
            row2.Controls.Add(dtpDo);
            row2.Controls.Add(Gap());

            var btn = new Button
            {
                Text      = "⟳  Prikaži",
                AutoSize  = true,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            btn.FlatAppearance.BorderSize = 0;
            // Nothing loads until the user presses this button.
            btn.Click += (s,e) => UcitajPodatke();
            row2.Controls.Add(btn);

            pnlFilter.Controls.Add(row1);
            pnlFilter.Controls.Add(row2);
        }

        /// <summary>
        /// Loads each type that occurs in the ledger, skipping a blank type, with its description
        /// from TipKomitenta or an empty string if none exists. Any error is swallowed and the
        /// combo stays unfilled.
        /// </summary>
        private void PuniFiltarTip()
        {
            try
            {
                string sql = @"
SELECT DISTINCT gk.TipAnalitike AS TIP, ISNULL(tk.OPIS,'') AS OPIS
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.TipKomitenta tk ON tk.TIP=gk.TipAnalitike
WHERE gk.TipAnalitike<>' '
ORDER BY gk.TipAnalitike";
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql);
                cmbTip.DataSource    = dt;
                cmbTip.DisplayMember = "OPIS";
                cmbTip.ValueMember   = "TIP";
                // Because the event handler is not attached yet, the account list is requested
                // here directly whenever at least one type was found.
                if (dt.Rows.Count > 0) PuniAnalitikaCombo();
            }
            catch { }
        }

        /// <summary>
        /// Rebinds the account combo to the partners of the selected type, ordered by code. The
        /// name is NAZ1 and NAZ2 joined by a space and trimmed, so a missing part leaves no stray
        /// space. With no type selected it returns without changes, and query errors are swallowed.
        /// </summary>
        private void PuniAnalitikaCombo()
        {
            if (cmbTip.SelectedValue == null) return;
            string tip = cmbTip.SelectedValue.ToString().Trim();
            try
            {
                string sql = @"
SELECT SIFRA, LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS NAZIV
FROM dbo.Komitenti
WHERE TIP=@tip
ORDER BY SIFRA";
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql,
                    new SqlParameter("@tip", tip));
                cmbAnalitika.DataSource    = dt;
                cmbAnalitika.DisplayMember = "NAZIV";
                cmbAnalitika.ValueMember   = "SIFRA";
            }
            catch { }
        }

        /// <summary>
        /// Copies the selected row's NAZIV into the bold label beside the combos. If no row is
        /// selected, the label keeps its previous text.
        /// </summary>
        private void AzurirajNaziv()
        {
            var row = cmbAnalitika.SelectedItem as DataRowView;
            if (row != null)
                lblNaziv.Text = row["NAZIV"]?.ToString();
        }

        protected override void UcitajPodatke()
        {
            // Loading needs both a type and an account; if either combo has no selected value, the
            // method returns before any query runs.
            if (cmbTip.SelectedValue == null) return;
            string tip     = cmbTip.SelectedValue.ToString().Trim();
            int    sifra   = cmbAnalitika.SelectedValue != null
                             ? Convert.ToInt32(cmbAnalitika.SelectedValue) : 0;
            if (cmbAnalitika.SelectedValue == null) return;

            lblStatus.Text = "Učitavam...";
            try
            {
                // Početno stanje
                string sqlPs = @"
SELECT ISNULL(SUM(duguje),0)-ISNULL(SUM(potrazuje),0) AS PS
FROM dbo.GlavnaKnjiga
WHERE (brnal=0 OR (brnal<>0 AND datnal<@od)) AND analitika=@sifra AND TipAnalitike=@tip";

                // The opening balance is debit minus credit over rows with brnal 0, at any date,
                // plus rows dated before the period start. ISNULL turns an empty SUM into 0. For
                // example, an opening row with debit 1000 and an earlier credit of 300 give 700.
                var dtPs   = DatabaseManager.Instance.IzvrsiUpit(sqlPs,
                    new SqlParameter("@sifra", sifra),
                    new SqlParameter("@tip",   tip),
                    new SqlParameter("@od",    dtpOd.Value.Date));
                decimal ps = dtPs.Rows.Count > 0 ? Convert.ToDecimal(dtPs.Rows[0][0]) : 0;

                // Only rows with nonzero brnal inside the period are listed. The upper bound is
                // the day after the end date with <, so every time on the end day is included. The
                // window sum follows the same order as ORDER BY, so each Saldo is the opening
                // balance plus all rows up to and including that row: with an opening of 700, a
                // debit of 200 gives 900, and a following credit of 50 gives 850.
                string sqlData = @"
SELECT
    gk.datnal                                                       AS [Datum],
    on2.TIPNAL                                                      AS [Tip],
    gk.brnal                                                        AS [Br.nal.],
    gk.rbr                                                          AS [Rbr],
    gk.konto                                                        AS [Konto],
    kt.opis                                                         AS [Naziv konta],
    gk.brojdok                                                      AS [Br.dok.],
    gk.opis                                                         AS [Opis],
    gk.duguje                                                       AS [Duguje],
    gk.potrazuje                                                    AS [Potražuje],
    SUM(gk.duguje-gk.potrazuje)
        OVER(ORDER BY gk.datnal,gk.brnal,gk.rbr
             ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW)
      + @ps
                                                                    AS [Saldo],
    gk.valuta                                                       AS [Rok],
    CASE WHEN gk.Placeno=1 THEN 'Da'
         WHEN gk.Placeno_Dio=1 THEN 'Djelim.'
         ELSE '' END                                                AS [Plaćeno],
    ISNULL(gk.Uplaceno,0)                                          AS [Uplaćeno]
FROM       dbo.GlavnaKnjiga  gk
INNER JOIN dbo.Konta         kt  ON kt.konto=gk.konto
LEFT  JOIN dbo.OpisNaloga    on2 ON on2.BRNAL=gk.brnal
WHERE gk.TipAnalitike=@tip
  AND gk.analitika=@sifra
  AND gk.brnal<>0
  AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do)
ORDER BY gk.datnal,gk.brnal,gk.rbr";

                // The opening balance goes in as @ps, so the server adds it to each running total.
                var dt = DatabaseManager.Instance.IzvrsiUpit(sqlData,
                    new SqlParameter("@tip",   tip),
                    new SqlParameter("@sifra", sifra),
                    new SqlParameter("@od",    dtpOd.Value.Date),
                    new SqlParameter("@do",    dtpDo.Value.Date),
                    new SqlParameter("@ps",    ps));

                PrikaziUGrid(dt, $"Kartica analitike · {tip}/{sifra}");
                // Column widths are set by alias name. If a name were not found, the exception
                // would stop the remaining widths and be ignored, and the grid would still show.
                try
                {
                    grid.Columns["Datum"].Width      = 80;
                    grid.Columns["Tip"].Width        = 45;
                    grid.Columns["Br.nal."].Width    = 55;
                    grid.Columns["Rbr"].Width        = 35;
                    grid.Columns["Konto"].Width      = 75;
                    grid.Columns["Naziv konta"].Width= 150;
                    grid.Columns["Br.dok."].Width    = 100;
                    grid.Columns["Opis"].Width       = 160;
                    grid.Columns["Duguje"].Width     = 100;
                    grid.Columns["Potražuje"].Width  = 100;
                    grid.Columns["Saldo"].Width      = 110;
                    grid.Columns["Rok"].Width        = 80;
                    grid.Columns["Plaćeno"].Width    = 60;
                    grid.Columns["Uplaćeno"].Width   = 90;
                }
                catch { }
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Returns three lines that describe the active filter: the visible combo texts and both
        /// dates in dd.MM.yyyy format.
        /// </summary>
        protected override string[] DajFilterInfo() => new[]
        {
            $"Tip: {cmbTip.Text}",
            $"Analitika: {cmbAnalitika.Text}",
            $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}",
        };

        private Label Lbl(string t) => new Label
            { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// An empty 8-pixel-wide panel that serves as horizontal spacing between controls in a flow
        /// row.
        /// </summary>
        private Panel Gap() => new Panel { Width = 8, Height = 1 };
    }
}
