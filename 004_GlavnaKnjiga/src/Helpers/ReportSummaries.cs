/*
 * Builds display tables for reports from detail DataTables. TrialDisplay copies a raw trial
 * balance, renames its columns and computes per-row totals and a balance. Add copies detail rows
 * into a new table, placing a subtotal row after each Konto group, optional Tip/Analitika recap
 * rows after all detail, and a grand total last. Add stores the indices of detail and summary rows
 * in ExtendedProperties, which ReportAmounts.Total reads so that only detail rows are summed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace NorneRia.Helpers
{
    // Display-side decoration for report DataTables: trial balance column
    // labels and subtotal rows.
    public static class ReportSummaries
    {
        // Renames the raw trial balance columns to their display labels and
        // adds the total and balance columns.
        public static DataTable TrialDisplay(DataTable raw)
        {
            // Working on a copy leaves the raw table unchanged; PocSaldo is dropped because Saldo
            // is recomputed below.
            DataTable dt = raw.Copy();
            dt.Columns.Remove("PocSaldo");
            dt.Columns["PocD"].ColumnName = "Početno duguje";
            dt.Columns["PocP"].ColumnName = "Početno potražuje";
            dt.Columns["Duguje"].ColumnName = "Promet duguje";
            dt.Columns["Potrazuje"].ColumnName = "Promet potražuje";
            foreach (string c in new[] { "Ukupno duguje", "Ukupno potražuje", "Saldo" })
                dt.Columns.Add(c, typeof(decimal));

            // Totals and balance per row.
            foreach (DataRow row in dt.Rows)
            {
                // These columns must hold non-null numbers, since Convert.ToDecimal throws on
                // DBNull. Example: 100 + 50 = 150 owed, 30 + 20 = 50 claimed, Saldo 150 − 50 =
                // 100.
                row["Ukupno duguje"] = Convert.ToDecimal(row["Početno duguje"]) + Convert.ToDecimal(row["Promet duguje"]);
                row["Ukupno potražuje"] = Convert.ToDecimal(row["Početno potražuje"]) + Convert.ToDecimal(row["Promet potražuje"]);
                row["Saldo"] = Convert.ToDecimal(row["Ukupno duguje"]) - Convert.ToDecimal(row["Ukupno potražuje"]);
            }
            return dt;
        }

        public static DataTable Add(DataTable detail, bool analyticRecap)
        {
            // Clone copies only the schema, so output starts empty.
            DataTable output = detail.Clone();
            List<DataColumn> amounts = detail.Columns.Cast<DataColumn>().Where(ReportAmounts.IsAmount).ToList();
            List<int> leaves = new List<int>();
            List<int> summary = new List<int>();
            // The label column falls back to the first string column; First throws if there is
            // none.
            string name = detail.Columns.Contains("Naziv konta") ? "Naziv konta" :
                          detail.Columns.Contains("Naziv analitike") ? "Naziv analitike" :
                          detail.Columns.Cast<DataColumn>().First(c => c.DataType == typeof(string)).ColumnName;

            // Sums every amount column over the given rows, counting nulls as zero, and appends
            // the result as a labelled summary row.
            Action<IEnumerable<DataRow>, string, string> add = (source, label, account) =>
            {
                List<DataRow> rows = source.ToList();
                DataRow total = output.NewRow();
                foreach (DataColumn c in amounts)
                    total[c.ColumnName] = rows.Sum(r => r[c] == DBNull.Value ? 0m : Convert.ToDecimal(r[c]));
                if (detail.Columns.Contains("Konto")) total["Konto"] = account;
                total[name] = label;
                // The index is taken before the row is added, so it equals the new row's position.
                summary.Add(output.Rows.Count);
                output.Rows.Add(total);
            };

            List<DataRow> all = detail.Rows.Cast<DataRow>().ToList();
            if (detail.Columns.Contains("Konto"))
            {
                // GroupBy keeps first-appearance order and gathers all rows of a Konto together,
                // even if they are not adjacent in the detail.
                foreach (IGrouping<string, DataRow> group in all.GroupBy(r => Convert.ToString(r["Konto"])))
                {
                    foreach (DataRow row in group) { leaves.Add(output.Rows.Count); output.ImportRow(row); }
                    add(group, "UKUPNO KONTO " + group.Key, group.Key);
                }
            }
            else
                foreach (DataRow row in all) { leaves.Add(output.Rows.Count); output.ImportRow(row); }

            if (analyticRecap && detail.Columns.Contains("Analitika") && detail.Columns.Contains("Tip"))
            {
                // Key example: Tip "K" with Analitika 12 gives "K/12".
                foreach (IGrouping<string, DataRow> group in all.GroupBy(r => Convert.ToString(r["Tip"]) + "/" + r["Analitika"]))
                {
                    add(group, "UKUPNO ANALITIKA " + group.Key, "Σ ANALITIKA");
                    // The last row is the recap just appended by add.
                    DataRow total = output.Rows[output.Rows.Count - 1];
                    total["Tip"] = group.First()["Tip"];
                    total["Analitika"] = group.First()["Analitika"];
                    if (detail.Columns.Contains("Naziv analitike")) total["Naziv analitike"] = group.First()["Naziv analitike"];
                }
            }

            // The grand total sums the original detail rows, so subtotals are not counted twice.
            if (all.Count > 0) add(all, "SVEUKUPNO", "UKUPNO");
            output.ExtendedProperties["HasGrandTotal"] = true;

            output.ExtendedProperties["DetailRowIndices"] = leaves.ToArray();
            output.ExtendedProperties["SummaryRowIndices"] = summary.ToArray();
            return output;
        }
    }
}
