using System;
using System.Data;
using System.Linq;

namespace NorneRia.Helpers
{
    // Shared amount rules used by the print/export paths so they agree about
    // what is a monetary column and how a column total is computed.
    public static class ReportAmounts
    {
        public static bool IsAmount(DataColumn column)
        {
            Type type = column.DataType;
            if (type != typeof(decimal) && type != typeof(double) && type != typeof(float) &&
                type != typeof(int) && type != typeof(long) && type != typeof(short))
                return false;

            string name = column.ColumnName.ToLowerInvariant().Replace(".", "").Replace(" ", "");
            return !new[] { "nalog", "neispravnihstavki", "brnal", "brojnaloga", "rbr", "analitika",
                            "sifra", "šifra", "konto", "tip", "klasa", "grupa", "sintetika", "id" }.Contains(name)
                   && !name.EndsWith("id");
        }

        // True when the Saldo column is a running balance, so its total is the
        // value in the last row rather than a sum.
        public static bool IsRunningSaldo(DataTable data, DataColumn column)
        {
            return column.ColumnName.Equals("Saldo", StringComparison.OrdinalIgnoreCase)
                && data.Columns.Cast<DataColumn>().Any(c =>
                    new[] { "nalog", "brnal", "br.nal.", "br.nal", "br.naloga" }
                        .Contains(c.ColumnName.ToLowerInvariant()));
        }

        public static decimal Total(DataTable data, DataColumn column)
        {
            // Only detail rows are summed, so subtotal rows are not counted twice.
            if (data.ExtendedProperties["DetailRowIndices"] is int[] leaves)
                return leaves.Sum(i => data.Rows[i][column] == DBNull.Value
                    ? 0m : Convert.ToDecimal(data.Rows[i][column]));

            // Running Saldo per group: the last row of each group holds that
            // group's balance.
            if (column.ColumnName.Equals("Saldo", StringComparison.OrdinalIgnoreCase)
                && data.ExtendedProperties["SaldoGroups"] is string keyNames)
            {
                string[] names = keyNames.Split('|');
                return data.Rows.Cast<DataRow>()
                           .GroupBy(r => string.Join("\t", names.Select(n => Convert.ToString(r[n]))))
                           .Sum(g => Convert.ToDecimal(g.Last()[column]));
            }

            if (IsRunningSaldo(data, column))
                return data.Rows.Count == 0 ? 0 : Convert.ToDecimal(data.Rows[data.Rows.Count - 1][column]);

            return data.Rows.Cast<DataRow>()
                       .Where(r => r[column] != DBNull.Value)
                       .Sum(r => Convert.ToDecimal(r[column]));
        }
    }
}
