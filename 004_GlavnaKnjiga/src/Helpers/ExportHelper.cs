/*
 * Turns a DataTable into a styled .xlsx worksheet saved through a file dialog, or passes it to
 * ReportPrintHelper for PDF. ExportujExcel writes top-down with one row cursor r: title block,
 * column headings, data, an optional totals row, then styling, print setup and saving. Amount
 * columns are recognised by IsNumericCol, and the HasGrandTotal and SaldoGroups extended
 * properties change how totals are formed.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace NorneRia.Helpers
{
    public static class ExportHelper
    {
        /// <summary>
        /// Izvozi data.table u Excel sa profesionalnim forsiranjem stilom.
        /// </summary>
        public static void ExportujExcel(DataTable dt, string naslov, string[] filterInfo = null)
        {
            // An empty or null table stops here, so every later SUM range covers at least one data
            // row.
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("Nema podataka za export.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Snimi Excel fajl";
                sfd.Filter = "Excel fajl (*.xlsx)|*.xlsx";
                // The suggested name is the sanitised title plus today's date as yyyyMMdd;
                // cancelling returns before anything is built.
                sfd.FileName = Slug(naslov) + "_" + DateTime.Now.ToString("yyyyMMdd");
                if (sfd.ShowDialog() != DialogResult.OK)
                    return;

                using (XLWorkbook wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Izvještaj");

                    // Naslov
                    int r = 1;
                    ws.Cell(r, 1).Value = naslov;
                    ws.Cell(r, 1).Style.Font.FontSize = 14;
                    ws.Cell(r, 1).Style.Font.Bold = true;
                    ws.Range(r, 1, r, dt.Columns.Count).Merge();

                    // Each line from CompanyReportHeader.Load gets its own merged row; r always
                    // points at the last row written.
                    foreach (var l in CompanyReportHeader.Load()) { r++; ws.Cell(r, 1).Value = l; ws.Range(r, 1, r, dt.Columns.Count).Merge(); }
                    if (filterInfo != null && filterInfo.Length > 0)
                    {
                        r++;
                        ws.Cell(r, 1).Value = string.Join("   |   ", filterInfo);
                        ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromArgb(0x55, 0x55, 0x55);
                        ws.Range(r, 1, r, dt.Columns.Count).Merge();
                    }

                    r++;
                    ws.Cell(r, 1).Value = "Generisano: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromArgb(0x88, 0x88, 0x88);
                    ws.Range(r, 1, r, dt.Columns.Count).Merge();

                    // prazan red razmak
                    r++;
                    // The two increments leave one empty row after the timestamp and put the
                    // headings on the next row.
                    r++;

                    // Header
                    int firstHeaderRow = r;
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        var cell = ws.Cell(r, c + 1);
                        cell.Value = dt.Columns[c].ColumnName;
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0x18, 0x5F, 0xA5);
                        cell.Style.Font.FontColor = XLColor.White;
                        cell.Style.Alignment.Horizontal = IsNumericCol(dt.Columns[c])
                            ? XLAlignmentHorizontalValues.Right
                            : XLAlignmentHorizontalValues.Left;
                    }
                    r++;

                    // Podaci
                    int dataPoc = r;
                    foreach (DataRow dr in dt.Rows)
                    {
                        for (int c = 0; c < dt.Columns.Count; c++)
                        {
                            var cell = ws.Cell(r, c + 1);
                            var val = dr[c];

                            // Null and DBNull become empty cells, so Convert.ToDecimal below never
                            // sees them.
                            if (val == null || val == DBNull.Value)
                            {
                                cell.Value = "";
                                continue;
                            }

                            if (IsNumericCol(dt.Columns[c]))
                            {
                                // Amounts are stored as real numbers with two decimals so Excel
                                // can sum them; negatives are also coloured red.
                                decimal d = Convert.ToDecimal(val);
                                cell.Value = d;
                                cell.Style.NumberFormat.Format = "#,##0.00";
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                if (d < 0) cell.Style.Font.FontColor = XLColor.FromArgb(0xA3, 0x2D, 0x2D);
                            }
                            else if (val is DateTime dtv)
                            {
                                cell.Value = dtv.Date;
                                cell.Style.NumberFormat.Format = "dd.MM.yyyy";
                            }
                            else
                            {
                                cell.Value = val.ToString();
                            }
                        }
                        r++;
                    }

                    // Ukupno red za numeričke kolone
                    bool imaUkupno = false;
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        // A table whose HasGrandTotal property is true gets no totals cells;
                        // otherwise every amount column gets one.
                        bool grandTotal = dt.ExtendedProperties["HasGrandTotal"] is bool hg && hg;
                        if (!grandTotal && IsNumericCol(dt.Columns[c]))
                        {
                            imaUkupno = true;
                            var cell = ws.Cell(r, c + 1);
                            // The default total sums the column's data cells: with data from row 8
                            // and ten rows, column 2 gets =SUM(B8:B17).
                            cell.FormulaA1 = string.Format("=SUM({0}:", ws.Cell(dataPoc, c + 1).Address) + 
                                             string.Format("{0})", ws.Cell(r - 1, c + 1).Address);
                            // For a column ReportAmounts.IsRunningSaldo accepts, the total only
                            // mirrors the last data cell.
                            if (ReportAmounts.IsRunningSaldo(dt, dt.Columns[c]))
                                cell.FormulaA1 = "=" + ws.Cell(r - 1, c + 1).Address;
                            // A Saldo column with SaldoGroups, a '|'-separated list of column
                            // names set by LedgerReports.PrepareCard, is totalled from each
                            // group's last row; this check runs last, so it overrides both earlier
                            // formulas.
                            if (dt.Columns[c].ColumnName == "Saldo" && dt.ExtendedProperties["SaldoGroups"] is string saldoGroups)
                            {
                                var names = saldoGroups.Split('|');
                                // Rows are grouped by their tab-joined values in the named columns
                                // and each group's last row gives a cell address: with dataPoc 8
                                // and groups A,A,B,B,B the formula sums rows 9 and 12.
                                var cells = dt.Rows.Cast<DataRow>().Select((row, i) => new { r = row, i })
                                    .GroupBy(x => string.Join("\t", names.Select(n => Convert.ToString(x.r[n]))))
                                    .Select(g => ws.Cell(dataPoc + g.Last().i, c + 1).Address.ToString());
                                cell.FormulaA1 = "SUM(" + string.Join(",", cells) + ")";
                            }
                            cell.Style.NumberFormat.Format = "#,##0.00";
                            cell.Style.Font.Bold = true;
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0xE6, 0xF1, 0xFB);
                        }
                    }
                    if (imaUkupno)
                    {
                        ws.Cell(r, 1).Value = "UKUPNO:";
                        ws.Cell(r, 1).Style.Font.Bold = true;
                        ws.Row(r).Style.Fill.BackgroundColor = XLColor.FromArgb(0xE6, 0xF1, 0xFB);
                    }

                    // Zebra pruga na redovima (preskoci UKUPNO)
                    for (int rr = dataPoc; rr < r; rr++)
                    {
                        // Every second data row is shaded; the loop stops before r, so the totals
                        // row keeps its own fill.
                        if ((rr - dataPoc) % 2 == 1)
                            ws.Range(rr, 1, rr, dt.Columns.Count).Style.Fill.BackgroundColor = XLColor.FromArgb(0xF5, 0xF8, 0xFD);
                    }

                    // Borderi
                    ws.Range(firstHeaderRow, 1, r - 1, dt.Columns.Count).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    // Both border ranges end at r - 1, covering headings and data but not the
                    // totals row.
                    ws.Range(firstHeaderRow, 1, r - 1, dt.Columns.Count).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

                    // Širine kolona
                    ws.Columns().AdjustToContents();
                    // Limit maks. širina
                    for (int c = 1; c <= dt.Columns.Count; c++)
                    {
                        // AdjustToContents can make long text columns very wide, so each is capped
                        // at 45.
                        if (ws.Column(c).Width > 45) ws.Column(c).Width = 45;
                    }

                    // Freeze header + auto filter
                    ws.SheetView.FreezeRows(firstHeaderRow);
                    // The freeze keeps every row through the headings visible while scrolling;
                    // filter buttons go on the heading row only.
                    ws.Range(firstHeaderRow, 1, firstHeaderRow, dt.Columns.Count).SetAutoFilter();

                    // Page setup za štampu
                    ws.PageSetup.PageOrientation = dt.Columns.Count > 8
                        ? XLPageOrientation.Landscape
                        : XLPageOrientation.Portrait;
                    ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
                    ws.PageSetup.AdjustTo(100);
                    ws.PageSetup.Header.Center.AddText(naslov);
                    // Rows 1 through the heading row repeat on every printed page.
                    ws.PageSetup.SetRowsToRepeatAtTop(1, firstHeaderRow);
                    ws.PageSetup.Footer.Left.AddText(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                    // &P and &N are Excel footer codes for the current page and the page count.
                    ws.PageSetup.Footer.Right.AddText("Strana &P od &N");

                    wb.SaveAs(sfd.FileName);
                }

                MessageBox.Show($"Excel sačuvan:\n{sfd.FileName}",
                                "Export OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Export u PDF preko ReportPrintHelper.
        /// </summary>
        public static void ExportujPDF(DataTable dt, string naslov, string[] filterInfo = null)
        {
            // PDF output is delegated entirely to ReportPrintHelper.SnimiPdf, with null as its
            // last argument.
            ReportPrintHelper.SnimiPdf(dt, naslov, filterInfo, null);
        }

        private static bool IsNumericCol(DataColumn column)
        {
            // A null column counts as non-numeric; otherwise ReportAmounts.IsAmount decides.
            return column != null && ReportAmounts.IsAmount(column);
        }

        private static string Slug(string s)
        {
            // Every character outside ASCII letters, digits, underscore and hyphen becomes an
            // underscore, so "Bruto bilans 2/3" gives "Bruto_bilans_2_3"; a null title falls back
            // to "export".
            return System.Text.RegularExpressions.Regex.Replace(s ?? "export", @"[^a-zA-Z0-9_\-]", "_");
        }
    }
}
