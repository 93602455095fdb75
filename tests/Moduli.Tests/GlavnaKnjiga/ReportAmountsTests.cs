/*
 * Checks ReportAmounts on a two-row table. The int column BrNal is no amount, the Duguje movement
 * column totals by summing (100 + 50 = 150), and the running Saldo column totals by its last row
 * (150, not 100 + 150 = 250).
 */
using System.Data;
using NorneRia.Helpers;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    public class ReportAmountsTests
    {
        [Fact]
        public void Total_of_a_running_saldo_is_its_last_row_and_an_account_number_is_no_amount()
        {
            var t = new DataTable();
            t.Columns.Add("BrNal", typeof(int));
            t.Columns.Add("Duguje", typeof(decimal));
            t.Columns.Add("Saldo", typeof(decimal));
            t.Rows.Add(1, 100m, 100m);
            t.Rows.Add(2, 50m, 150m);
            Assert.False(ReportAmounts.IsAmount(t.Columns["BrNal"]));
            Assert.Equal(150m, ReportAmounts.Total(t, t.Columns["Duguje"]));
            Assert.Equal(150m, ReportAmounts.Total(t, t.Columns["Saldo"]));
        }
    }
}
