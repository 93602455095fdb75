/*
 * Renders a DataTable as a paged report for print preview, printing or PDF export through the
 * Windows "Microsoft Print to PDF" printer. Each public entry point checks the table with
 * Provjeri, builds a PrintDocument with KreirajDokument and differs only in how it shows or sends
 * that document. KreirajDokument keeps the current row and page number in variables captured by
 * its event handlers; BeginPrint resets them, and each PrintPage call continues from the row where
 * the previous page stopped. Which columns count as amounts, and how their totals are computed, is
 * decided by ReportAmounts, so alignment, number formatting and the total row follow one rule.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia.Helpers
{
    // Print, preview and PDF export of report tables
    public static class ReportPrintHelper
    {
        /// <summary>
        /// Shows a maximized, modal print preview. A null or empty table only shows a message, and
        /// any exception ends up as a warning box rather than reaching the caller.
        /// </summary>
        public static void Pregled(DataTable dt, string naslov, string[] filterInfo = null, IWin32Window owner = null)
        {
            try
            {
                if (!Provjeri(dt)) return;

                using (PrintDocument doc = KreirajDokument(dt, naslov, filterInfo))
                {
                    // The dialog is disposed by the using block below, and the document is
                    // disposed by the outer using after the dialog closes.
                    PrintPreviewDialog preview = new PrintPreviewDialog();
                    preview.Document = doc;
                    preview.WindowState = FormWindowState.Maximized;
                    preview.Text = "Pregled stampa - " + naslov;
                    using (preview)
                    {
                        // With an owner, the preview is modal to that window; otherwise it is
                        // shown without an owner.
                        if (owner != null)
                            preview.ShowDialog(owner);
                        else
                            preview.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Zaglavlje / štampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the print dialog and prints only when the user confirms with OK; errors are
        /// reported in a warning box, the same way as in Pregled.
        /// </summary>
        public static void Stampaj(DataTable dt, string naslov, string[] filterInfo = null, IWin32Window owner = null)
        {
            try
            {
                if (!Provjeri(dt)) return;

                using (PrintDocument doc = KreirajDokument(dt, naslov, filterInfo))
                {
                    PrintDialog dialog = new PrintDialog();
                    dialog.Document = doc;
                    dialog.UseEXDialog = true;
                    // The page range option is turned off; the page handler always starts at the
                    // first row and never reads FromPage or ToPage.
                    dialog.AllowSomePages = false;
                    using (dialog)
                    {
                        if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == DialogResult.OK)
                            doc.Print();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Zaglavlje / štampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Provjeri and the dialogs run outside the try block, so only failures while building or
        /// printing the document are caught and reported.
        /// </summary>
        public static void SnimiPdf(DataTable dt, string naslov, string[] filterInfo = null, IWin32Window owner = null)
        {
            if (!Provjeri(dt)) return;

            bool hasPdf = false;
            // Installed printer names are compared case-insensitively, and the scan stops at the
            // first match.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (string.Equals(printer, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))
                {
                    hasPdf = true;
                    break;
                }
            }
            if (!hasPdf)
            {
                MessageBox.Show(
                    "Windows printer 'Microsoft Print to PDF' nije instaliran.\n\nKoristi Pregled/Štampaj pa izaberi PDF printer, ili uključi Microsoft Print to PDF u Windows Features.",
                    "PDF export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Snimi PDF fajl";
                dlg.Filter = "PDF fajl (*.pdf)|*.pdf";
                dlg.DefaultExt = "pdf";
                dlg.AddExtension = true;
                // The suggested name is the title, with invalid file-name characters replaced by
                // '_', followed by today's date in yyyyMMdd form.
                dlg.FileName = SigurnoIme(naslov) + "_" + DateTime.Now.ToString("yyyyMMdd") + ".pdf";

                // Cancelling the save dialog returns before any document is built.
                if ((owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != DialogResult.OK)
                    return;

                try
                {
                    using (PrintDocument doc = KreirajDokument(dt, naslov, filterInfo))
                    {
                        // Output goes to the chosen file through the PDF printer, and
                        // StandardPrintController prints without a progress dialog.
                        doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                        doc.PrinterSettings.PrintToFile = true;
                        doc.PrinterSettings.PrintFileName = dlg.FileName;
                        doc.PrintController = new StandardPrintController();
                        doc.Print();
                    }

                    // Print can finish without an exception and still not write the file, so the
                    // path is checked afterwards.
                    if (File.Exists(dlg.FileName))
                        MessageBox.Show("PDF sačuvan:\n" + dlg.FileName, "Export OK",
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show("PDF printer je završio bez greške, ali fajl nije pronađen na odabranoj putanji.",
                                        "PDF export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("PDF se nije mogao napraviti:\n\n" + ex.Message, "PDF export",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Null or blank titles become "Izvjestaj"; otherwise each invalid file-name character
        /// becomes '_' and the result is trimmed, e.g. "Kartica/konto" gives "Kartica_konto".
        /// </summary>
        private static string SigurnoIme(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Izvjestaj";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Trim();
        }

        private static bool Provjeri(DataTable dt)
        {
            // A table counts as printable only when it is non-null and has at least one row;
            // otherwise the message is shown and false tells the caller to return quietly.
            if (dt != null && dt.Rows.Count > 0) return true;
            MessageBox.Show("Nema podataka za stampu.", "Izvjestaj", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Builds the document but does not print it. Optional table properties steer it:
        /// SummaryRowIndices marks rows drawn as subtotals, and HasGrandTotal suppresses the added
        /// total row.
        /// </summary>
        private static PrintDocument KreirajDokument(DataTable dt, string naslov, string[] filterInfo)
        {
            // The company header lines are loaded once per document and repeated at the top of
            // every page.
            string[] company = CompanyReportHeader.Load();
            int[] summaryRows = dt.ExtendedProperties["SummaryRowIndices"] as int[] ?? new int[0];
            PrintDocument doc = new PrintDocument();
            doc.DocumentName = naslov ?? "Izvjestaj";
            // More than seven columns switch the page to landscape, so eight columns print across
            // the wide side.
            doc.DefaultPageSettings.Landscape = dt.Columns.Count > 7;
            doc.DefaultPageSettings.Margins = new Margins(28, 28, 32, 35);

            int redIndex = 0;
            int strana = 0;

            // Resetting here lets every print pass start again at row 0 and page 1, instead of
            // going on from where an earlier pass stopped.
            doc.BeginPrint += delegate(object s, PrintEventArgs e) { redIndex = 0; strana = 0; };

            doc.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                strana++;
                // Set when every row is printed but the total row did not fit, so one more page is
                // requested just for the total.
                bool ukupnoCeka = false;
                Graphics g = e.Graphics;
                Rectangle margins = e.MarginBounds;
                float left = margins.Left;
                float top = margins.Top;
                float width = margins.Width;

                using (Font fontTitle = new Font("Segoe UI", 11f, FontStyle.Bold))
                using (Font fontSub = new Font("Segoe UI", 7.5f))
                using (Font fontHeader = new Font("Segoe UI", 7.2f, FontStyle.Bold))
                using (Font fontText = new Font("Segoe UI", 7.2f))
                using (Font fontNum = new Font("Consolas", 7.2f))
                using (Font fontTotal = new Font("Consolas", 7.5f, FontStyle.Bold))
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(24, 95, 165)))
                using (SolidBrush stripe = new SolidBrush(Color.FromArgb(246, 249, 253)))
                using (SolidBrush subBrush = new SolidBrush(Color.FromArgb(230, 241, 251)))
                using (Pen gridPen = new Pen(Color.FromArgb(210, 218, 228)))
                {
                    // Letterhead
                    foreach (string line in company)
                    {
                        g.DrawString(line, fontSub, Brushes.Black, left, top);
                        top += 12;
                    }

                    g.DrawString(naslov ?? "Izvjestaj", fontTitle, Brushes.Black, left, top);
                    top += 19;

                    // Blank filter entries are skipped, so they leave no empty lines.
                    if (filterInfo != null)
                    {
                        foreach (string f in filterInfo.Where(a => !string.IsNullOrWhiteSpace(a)))
                        {
                            g.DrawString(f, fontSub, Brushes.DimGray, left, top);
                            top += 12;
                        }
                    }

                    top += 3;
                    int colCount = dt.Columns.Count;
                    float[] colW = new float[colCount];
                    // Base widths are amounts 85, dates 72, opis/naziv/partner text 170, konto 72
                    // and anything else 86; they only set proportions.
                    for (int i = 0; i < colCount; i++)
                    {
                        DataColumn c = dt.Columns[i];
                        if (JeBroj(c)) colW[i] = 85;
                        else if (c.DataType == typeof(DateTime)) colW[i] = 72;
                        else if (c.ColumnName.IndexOf("opis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 c.ColumnName.IndexOf("naziv", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 c.ColumnName.IndexOf("partner", StringComparison.OrdinalIgnoreCase) >= 0) colW[i] = 170;
                        else if (c.ColumnName.IndexOf("konto", StringComparison.OrdinalIgnoreCase) >= 0) colW[i] = 72;
                        else colW[i] = 86;
                    }

                    // The widths are scaled to fill the margin width exactly: with widths 85, 170
                    // and 86 (sum 341) and a width of 794, the scale is about 2.33, giving about
                    // 198, 396 and 200.
                    float total = colW.Sum();
                    float scale = width / total;
                    for (int i = 0; i < colCount; i++) colW[i] *= scale;

                    float[] x = new float[colCount];
                    x[0] = left;
                    // Each column's left edge is the previous edge plus the previous scaled width.
                    for (int i = 1; i < colCount; i++) x[i] = x[i - 1] + colW[i - 1];

                    // Column headers
                    g.FillRectangle(accent, left, top, width, 18);
                    for (int i = 0; i < colCount; i++)
                    {
                        StringFormat sf = new StringFormat();
                        sf.Trimming = StringTrimming.EllipsisCharacter;
                        sf.FormatFlags = StringFormatFlags.NoWrap;
                        // Amount headers are right-aligned to line up with their right-aligned
                        // values.
                        sf.Alignment = JeBroj(dt.Columns[i]) ? StringAlignment.Far : StringAlignment.Near;
                        g.DrawString(dt.Columns[i].ColumnName, fontHeader, Brushes.White,
                                     new RectangleF(x[i] + 2, top + 2, colW[i] - 4, 15), sf);
                        sf.Dispose();
                    }
                    top += 18;

                    // The 18 units above the bottom margin are kept for the footer line and text.
                    float bottomLimit = margins.Bottom - 18;

                    // Rows
                    while (redIndex < dt.Rows.Count)
                    {
                        // A row stops the page if it would cross the footer band; redIndex is left
                        // pointing at it, so the next page starts with that row.
                        if (top + 17 > bottomLimit) break;

                        // Summary rows get the subtotal fill and bold font; other rows are striped
                        // on odd indices only.
                        bool sub = Array.IndexOf(summaryRows, redIndex) >= 0;
                        if (sub) g.FillRectangle(subBrush, left, top, width, 16);
                        else if ((redIndex % 2) == 1) g.FillRectangle(stripe, left, top, width, 16);

                        DataRow r = dt.Rows[redIndex];
                        for (int i = 0; i < colCount; i++)
                        {
                            object val = r[i];
                            string text = "";
                            if (val != null && val != DBNull.Value)
                            {
                                // Dates print as dd.MM.yyyy and amounts with two decimals and
                                // group separators; other values use Convert.ToString.
                                if (val is DateTime) text = ((DateTime)val).ToString("dd.MM.yyyy");
                                else if (JeBroj(dt.Columns[i])) text = Convert.ToDecimal(val).ToString("N2");
                                else text = Convert.ToString(val);
                            }

                            StringFormat sf = new StringFormat();
                            sf.Trimming = StringTrimming.EllipsisCharacter;
                            sf.FormatFlags = StringFormatFlags.NoWrap;
                            sf.Alignment = JeBroj(dt.Columns[i]) ? StringAlignment.Far : StringAlignment.Near;
                            sf.LineAlignment = StringAlignment.Center;
                            Brush tb = Brushes.Black;
                            decimal num;
                            // The formatted amount text is parsed back with the current culture,
                            // and a negative value is drawn in red.
                            if (JeBroj(dt.Columns[i]) && decimal.TryParse(text, out num) && num < 0) tb = Brushes.Firebrick;
                            g.DrawString(text, sub ? fontTotal : JeBroj(dt.Columns[i]) ? fontNum : fontText, tb,
                                         new RectangleF(x[i] + 2, top, colW[i] - 4, 16), sf);
                            sf.Dispose();
                        }
                        top += 16;

                        redIndex++;
                    }

                    // Whole-result total after the last row. It is omitted when
                    // the table already contains its own grand-total row.
                    bool omit = dt.ExtendedProperties["HasGrandTotal"] is bool hasGrand && hasGrand;
                    // The total row needs 18 units. If all rows are printed and an amount column
                    // exists but that space is missing, ukupnoCeka asks for another page; there
                    // the row loop draws nothing and only the headers and the total appear.
                    ukupnoCeka = redIndex >= dt.Rows.Count && !omit && dt.Columns.Cast<DataColumn>().Any(JeBroj) && top + 18 >= bottomLimit;
                    if (redIndex >= dt.Rows.Count && !omit && dt.Columns.Cast<DataColumn>().Any(JeBroj) && top + 18 < bottomLimit)
                    {
                        g.FillRectangle(subBrush, left, top, width, 18);
                        g.DrawString("UKUPNO:", fontTotal, accent, left + 2, top + 2);
                        for (int i = 0; i < colCount; i++)
                        {
                            if (!JeBroj(dt.Columns[i])) continue;
                            // ReportAmounts.Total picks the rule: sum only the DetailRowIndices
                            // rows, take the last row of each SaldoGroups group, take the last row
                            // for a running Saldo, or otherwise sum every non-null value.
                            decimal subTotal = ReportAmounts.Total(dt, dt.Columns[i]);
                            StringFormat sf = new StringFormat();
                            sf.Alignment = StringAlignment.Far;
                            sf.LineAlignment = StringAlignment.Center;
                            g.DrawString(subTotal.ToString("N2"), fontTotal, accent,
                                         new RectangleF(x[i] + 2, top, colW[i] - 4, 18), sf);
                            sf.Dispose();
                        }
                    }

                    // Footer
                    g.DrawLine(gridPen, left, bottomLimit, margins.Right, bottomLimit);
                    // The timestamp is taken when each page is drawn, and strana counts pages from
                    // 1 in every print pass.
                    string foot = "GlavnaKnjiga - OBROTIA   |   " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")
                                  + "   |   Strana " + strana;
                    g.DrawString(foot, fontSub, Brushes.Gray, left, bottomLimit + 3);
                }

                // Another page is requested while rows remain or while the total row still has to
                // be drawn.
                e.HasMorePages = redIndex < dt.Rows.Count || ukupnoCeka;
            };

            return doc;
        }

        /// <summary>
        /// An amount is a numeric column whose normalized name is not an identifier such as "Br.
        /// nal." (which becomes "brnal") and does not end in "id", so an int "Konto" column is
        /// printed as text.
        /// </summary>
        private static bool JeBroj(DataColumn c)
        {
            return ReportAmounts.IsAmount(c);
        }
    }
}
