/*
 * Builds a balance-sheet and income-statement report for a chosen date range. One SQL query
 * derives a signed balance per postable account, splits it into debit-side and credit-side
 * columns, and tags each row STANJE or USPJEH by the account's first digit. The radio buttons only
 * choose which tagged rows reach the grid. The bottom summary panel is always rebuilt from the
 * full unfiltered result, so its totals cover both statements. Filter controls and the summary
 * panel are created once in the constructor, and each Osvježi click reruns UcitajPodatke with the
 * current selections.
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
    /// Bilans stanja i bilans uspjeha — grupisano po klasama kontnog plana.
    /// Klase: 0,1,2,3,4,5 = Bilans stanja; ostale klase = Bilans uspjeha
    /// </summary>
    public class FrmBilansStanjaUspjeha : ReportBase
    {
        /// <summary>
        /// Period bounds start from DatabaseManager's current period, and only their date part is
        /// sent to the query.
        /// </summary>
        DateTimePicker dtpOd, dtpDo;
        /// <summary>
        /// Only one of these is checked at a time; rbOba starts checked, so the first load shows
        /// both statements.
        /// </summary>
        RadioButton rbStanje, rbUspjeh, rbOba;
        /// <summary>
        /// Refilled on every load by AzurirajSummary, which clears the previous cards first.
        /// </summary>
        Panel pnlSummary;

        public FrmBilansStanjaUspjeha()
        {
            Text = "Bilans stanja i uspjeha";
            // Filters go into the inherited pnlFilter, while the summary panel is added to the
            // form itself and docked to the bottom.
            DodajFiltere();
            DodajSummary();
        }

        void DodajFiltere()
        {
            pnlFilter.Height = 58;
            // Clearing removes whatever was already in the filter strip, so only the controls
            // added below remain.
            pnlFilter.Controls.Clear();
            var fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, AutoSize = true
            };

            fp.Controls.Add(Lbl("Period od:"));
            dtpOd = new DateTimePicker { Format = DateTimePickerFormat.Short,
                Value = DatabaseManager.Instance.PeriodOd(), Width = 100 };
            fp.Controls.Add(dtpOd);
            fp.Controls.Add(Gap());

            fp.Controls.Add(Lbl("do:"));
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short,
                Value = DatabaseManager.Instance.PeriodDo(), Width = 100 };
            fp.Controls.Add(dtpDo);
            fp.Controls.Add(Gap());

            fp.Controls.Add(Lbl("Prikaži:"));
            rbOba    = new RadioButton { Text = "Oba",    AutoSize = true, Checked = true };
            rbStanje = new RadioButton { Text = "Stanje", AutoSize = true };
            rbUspjeh = new RadioButton { Text = "Uspjeh", AutoSize = true };
            fp.Controls.Add(rbOba); fp.Controls.Add(rbStanje); fp.Controls.Add(rbUspjeh);
            fp.Controls.Add(Gap());

            var btnOsvježi = new Button
            {
                Text = "⟳  Osvježi", AutoSize = true,
                BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOsvježi.FlatAppearance.BorderSize = 0;
            // Changing dates or radio buttons alone does not requery; this click is the reload
            // trigger.
            btnOsvježi.Click += (s, e) => UcitajPodatke();
            fp.Controls.Add(btnOsvježi);

            pnlFilter.Controls.Add(fp);
        }

        void DodajSummary()
        {
            pnlSummary = new Panel
            {
                Dock = DockStyle.Bottom, Height = 64,
                BackColor = Color.White,
                Padding = new Padding(8, 6, 8, 6)
            };
            pnlSummary.Paint += (s, e) =>
            {
                // Border gore
                var pen = new Pen(Color.FromArgb(220, 225, 235));
                e.Graphics.DrawLine(pen, 0, 0, pnlSummary.Width, 0);
            };
            this.Controls.Add(pnlSummary);
        }

        protected override void UcitajPodatke()
        {
            lblStatus.Text = "Učitavam...";
            // The query's opening balance takes brnal 0 entries plus any posting dated before @od.
            // D and P cover @od through the whole of @do, up to but excluding the next day, so
            // time of day on the end date does not matter. Z nets ZAK-type entries in that same
            // range.
            try
            {
                /* PS do perioda + promet u periodu → saldo. */
                var sql = @"
;WITH Promet AS (
    SELECT gk.konto,
        SUM(CASE WHEN gk.brnal=0 OR (gk.brnal<>0 AND gk.datnal<@od)
                 THEN gk.duguje-gk.potrazuje ELSE 0 END) AS PS_Saldo,
        SUM(CASE WHEN gk.brnal<>0
                  AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do)
                 THEN gk.duguje   ELSE 0 END)            AS D,
        SUM(CASE WHEN gk.brnal<>0
                  AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do)
                 THEN gk.potrazuje ELSE 0 END)           AS P,
        -- nalog zaključka (ZAK) ulazi u bilans stanja, ne u bilans uspjeha
        SUM(CASE WHEN gk.brnal IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK')
                  AND gk.datnal >= @od AND gk.datnal < DATEADD(day,1,@do)
                 THEN gk.duguje-gk.potrazuje ELSE 0 END) AS Z
    FROM dbo.GlavnaKnjiga gk
    GROUP BY gk.konto
),
KS AS (
    SELECT p.konto, k.opis,
        LEFT(p.konto,1)       AS Klasa,
        LEFT(p.konto,3)       AS Grupa,
        CASE WHEN LEFT(p.konto,1) IN ('0','1','2','3','4') THEN p.PS_Saldo+(p.D-p.P) ELSE p.D-p.P-p.Z END AS Saldo
    FROM Promet p
    INNER JOIN dbo.Konta k ON k.konto=p.konto
    WHERE k.ZaKontiranje=1
)
SELECT
    CASE WHEN Klasa IN ('0','1','2','3','4')
         THEN 'STANJE' ELSE 'USPJEH' END                AS [Bilans],
    Klasa                                               AS [Klasa],
    Grupa                                               AS [Grupa],
    konto                                               AS [Konto],
    opis                                                AS [Naziv],
    CASE WHEN Saldo>0
         THEN Saldo ELSE 0 END                          AS [Aktiva / Rashodi],
    CASE WHEN Saldo<0
         THEN -Saldo ELSE 0 END                         AS [Pasiva / Prihodi],
    Saldo                                               AS [Saldo]
FROM KS
WHERE ABS(Saldo)>0.005
ORDER BY Bilans DESC, konto";

                // Classes 0–4 get PS_Saldo + D − P, e.g. 1000 + 500 − 200 = 1300 under Aktiva /
                // Rashodi. Other classes get D − P − Z, so an account with an 800 ZAK debit and
                // 800 of credits gives 800 − 800 − 800 = −800, shown as 800 under Pasiva /
                // Prihodi. Only ZaKontiranje = 1 accounts with |Saldo| above 0.005 are returned,
                // with USPJEH rows sorted before STANJE.
                var dt = DatabaseManager.Instance.IzvrsiUpit(sql,
                    new SqlParameter("@od", dtpOd.Value.Date),
                    new SqlParameter("@do", dtpDo.Value.Date));

                // Filter po tipu
                DataTable prikaz;
                // Filtering works on a copy of the loaded rows; dt stays whole because the summary
                // below is computed from it.
                if (rbStanje.Checked)
                    prikaz = Filtriraj(dt, "STANJE");
                else if (rbUspjeh.Checked)
                    prikaz = Filtriraj(dt, "USPJEH");
                else
                    prikaz = dt;

                PrikaziUGrid(prikaz, "Bilans stanja i uspjeha");

                // Širine kolona
                try
                {
                    // Column names must match the SQL aliases; the surrounding try ignores a
                    // missing column instead of aborting the load.
                    grid.Columns["Konto"].Width    = 80;
                    grid.Columns["Naziv"].Width    = 220;
                    grid.Columns["Klasa"].Width    = 45;
                    grid.Columns["Grupa"].Width    = 50;
                }
                catch { }

                // Summary
                AzurirajSummary(dt);
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// STANJE rows feed Aktiva and Pasiva, and every other row feeds Rashodi and Prihodi. Each
        /// total is non-negative because the query never puts a negative amount in either split
        /// column.
        /// </summary>
        void AzurirajSummary(DataTable dt)
        {
            pnlSummary.Controls.Clear();
            decimal ukAsset  = 0, ukPasiva  = 0;
            decimal ukPrih   = 0, ukRash    = 0;

            foreach (DataRow r in dt.Rows)
            {
                if (r["Bilans"].ToString() == "STANJE")
                {
                    ukAsset  += Convert.ToDecimal(r["Aktiva / Rashodi"]);
                    ukPasiva += Convert.ToDecimal(r["Pasiva / Prihodi"]);
                }
                else
                {
                    ukRash += Convert.ToDecimal(r["Aktiva / Rashodi"]);
                    ukPrih += Convert.ToDecimal(r["Pasiva / Prihodi"]);
                }
            }

            // Prihodi minus Rashodi, e.g. 10000 − 7500 = 2500, drawn green; a negative result is
            // drawn red.
            decimal rezultat = ukPrih - ukRash;

            var cards = new[]
            {
                ("Aktiva",   ukAsset,  Color.FromArgb(24, 95, 165)),
                ("Pasiva",   ukPasiva, Color.FromArgb(80, 80, 80)),
                ("Prihodi",  ukPrih,   Color.FromArgb(15, 109, 56)),
                ("Rashodi",  ukRash,   Color.FromArgb(163, 45, 45)),
                ("Rezultat", rezultat, rezultat >= 0 ? Color.FromArgb(15, 109, 56) : Color.FromArgb(163, 45, 45))
            };

            // Cards are 140 px wide and placed 150 px apart from x = 8, so the five cards end at
            // 748 px.
            int x = 8;
            foreach (var (label, val, clr) in cards)
            {
                var pnl2 = new Panel
                {
                    Left = x, Top = 6, Width = 140, Height = 50,
                    BackColor = Color.FromArgb(245, 247, 250),
                    BorderStyle = BorderStyle.None
                };
                // Each card paints its own grey outline, inset by one pixel so the right and
                // bottom edges stay visible.
                pnl2.Paint += (s, e) =>
                {
                    e.Graphics.DrawRectangle(new Pen(Color.FromArgb(220, 225, 235)),
                        0, 0, pnl2.Width - 1, pnl2.Height - 1);
                };
                var lblH = new Label
                {
                    Text = label, AutoSize = false, Left = 8, Top = 4, Width = 124, Height = 16,
                    Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(100, 100, 100)
                };
                // Amounts show with a thousands separator and two decimals, using the current
                // culture's separators.
                var lblV = new Label
                {
                    Text = val.ToString("#,##0.00"), AutoSize = false, Left = 8, Top = 20, Width = 124, Height = 22,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = clr
                };
                pnl2.Controls.Add(lblH); pnl2.Controls.Add(lblV);
                pnlSummary.Controls.Add(pnl2);
                x += 150;
            }
        }

        /// <summary>
        /// Returns a new table with the same columns holding copies of only the rows whose Bilans
        /// tag equals the given value; the source table is left unchanged.
        /// </summary>
        DataTable Filtriraj(DataTable dt, string bilans)
        {
            var dt2 = dt.Clone();
            foreach (DataRow r in dt.Rows)
                if (r["Bilans"].ToString() == bilans)
                    dt2.ImportRow(r);
            return dt2;
        }

        /// <summary>
        /// Describes the current period and selection as text lines, with dates in day.month.year
        /// form.
        /// </summary>
        protected override string[] DajFilterInfo() => new[]
        {
            $"Period: {dtpOd.Value:dd.MM.yyyy} – {dtpDo.Value:dd.MM.yyyy}",
            "Prikaži: " + (rbOba.Checked ? "Oba" : rbStanje.Checked ? "Stanje" : "Uspjeh")
        };

        // ─── helpers ─────────────────────────────────────────────────────────
        Label Lbl(string t) => new Label
        { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Eight-pixel spacer between filter groups.
        /// </summary>
        Panel Gap() => new Panel { Width = 8, Height = 1 };
    }
}
