/*
 * Checks four reports against the ledger that the whole collection shares. Each test reads the
 * report's figures first, adds entries, refreshes or regenerates the report and then asserts only
 * on the difference, so rows left by other tests in the same year cancel out. Every test also adds
 * a ZAK entry shaped like the year close. It asserts that the income-side figures leave that entry
 * out, while the GFI balance-sheet position that only the close produces does carry it.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Izvještaji › Bilans stanja/uspjeha, Analiza poslovanja, PDV-100 and FINA › GFI-POD on the chart the product installs
    /// (5 expenses, 6 revenue, 20 cash, 21 customers). The other tests post in the same year, so the sums are read as differences.</summary>
    [Collection("GlavnaKnjiga")]
    public class BilansiTests
    {
        private readonly GkOkolina _o;
        public BilansiTests(GkOkolina o) { _o = o; }

        [Fact]
        public void The_balance_sheet_counts_class_5_as_expenses_and_leaves_the_closing_nalog_out_of_them()
        {
            string trosak = Gk.NoviKonto("5400", "Trošak");
            DateTime d = new DateTime(_o.Godina, 6, 9);
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmBilansStanjaUspjeha()))
            {
                // rashod sums Saldo over the rows of this account in the USPJEH section only.
                // Konto is trimmed before the comparison, and the cast to decimal needs Saldo to
                // be a decimal column.
                Func<decimal> rashod = () => ((DataTable)Gk.Polje(f, "_podaci")).Rows.Cast<DataRow>()
                    .Where(r => Convert.ToString(r["Konto"]).Trim() == trosak && (string)r["Bilans"] == "USPJEH").Sum(r => (decimal)r["Saldo"]);
                // Read before posting, so the assertion measures only this test's entries even
                // when the table already holds rows for the account.
                decimal prije = rashod();
                Gk.Nalog(d, "MEM", (trosak, "-", 0, 30m, 0m, "BU-1"), (Gk.NoviKonto("2000", "Banka"), "-", 0, 0m, 30m, "BU-1"));
                // The ZAK lines credit the expense 30 back against 790. If the report counted
                // them, the expense saldo would move by 30 − 30 = 0 instead of 30.
                Gk.Nalog(d, "ZAK", (Gk.NoviKonto("790", "Rezultat"), "-", 0, 30m, 0m, "ZAK"), (trosak, "-", 0, 0m, 30m, "ZAK"));
                Gk.Klikni(f, "Osvje");
                Assert.Equal(30m, rashod() - prije);
            }
        }

        [Fact]
        public void The_GFI_maps_revenue_expenses_customers_and_cash_as_the_chart_has_them_and_the_closing_nalog_only_in_the_balance_sheet()
        {
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmFinaIzvjestaj()))
            {
                ((NumericUpDown)Gk.Polje(f, "numGodina")).Value = _o.Godina;
                // aop sums Iznos over every row with AOP n in both grids, so a position is found
                // whichever statement holds it. The casts need AOP to be an int column and Iznos a
                // decimal column.
                Func<int, decimal> aop = n => new[] { "gridStanje", "gridUspjeh" }.SelectMany(g => ((DataTable)((DataGridView)Gk.Polje(f, g)).DataSource).Rows.Cast<DataRow>())
                    .Where(r => (int)r["AOP"] == n).Sum(r => (decimal)r["Iznos"]);
                int[] pozicije = { 302, 314, 400, 46, 57, 105 };   // prihodi od proizvoda i usluga, amortizacija (the chart's 540), neto dobitak, kupci, gotovina, nerasporedjeni dobitak
                Gk.Klikni(f, "Generiraj");
                // Taken after a first Generiraj with no new entries, so every position is compared
                // with the same report run before and after.
                var prije = pozicije.Select(aop).ToArray();
                DateTime d = new DateTime(_o.Godina, 6, 10);
                string prihod = Gk.NoviKonto("6110", "Prihod"), rezultat = Gk.NoviKonto("790", "Rezultat");
                Gk.Nalog(d, "IZF", (Gk.NoviKonto("2110", "Kupci"), "-", 0, 70m, 0m, "GFI-1"), (prihod, "-", 0, 0m, 70m, "GFI-1"));
                // 540 is passed as it stands, not through NoviKonto, because position 314 is
                // expected to pick up the chart's own 540.
                Gk.Nalog(d, "MEM", ("540", "-", 0, 30m, 0m, "GFI-2"), (Gk.NoviKonto("2000", "Banka"), "-", 0, 0m, 30m, "GFI-2"));
                // The close moves revenue 70 and expense 30 to 790, then moves 790's remainder of
                // 70 − 30 = 40 to 340 as the profit.
                Gk.Nalog(d, "ZAK", (rezultat, "-", 0, 30m, 0m, "ZAK"), ("540", "-", 0, 0m, 30m, "ZAK"), (prihod, "-", 0, 70m, 0m, "ZAK"), (rezultat, "-", 0, 0m, 70m, "ZAK"),
                    (rezultat, "-", 0, 40m, 0m, "ZAK"), (Gk.NoviKonto("340", "Dobitak"), "-", 0, 0m, 40m, "ZAK"));   // the year close, as Zatvaranje godine posts it
                Gk.Klikni(f, "Generiraj");
                // The expected values are 302 = 70 revenue, 314 = 30 amortisation, 400 = 40 net
                // profit, 46 = 70 owed by customers, 57 = −30 because the bank is credited 30, and
                // 105 = 40 retained profit. Only the ZAK credit to 340 produces the last one. If
                // the ZAK lines reached the income statement, 302 and 314 would net to 0.
                Assert.Equal(new[] { 70m, 30m, 40m, 70m, -30m, 40m }, pozicije.Select((n, i) => aop(n) - prije[i]));
            }
        }

        [Fact]
        public void The_year_analysis_nets_a_storno_leaves_out_the_closing_nalog_and_reads_cash_from_class_20()
        {
            string trosak = Gk.NoviKonto("5400", "Trošak"), prihod = Gk.NoviKonto("6110", "Prihod"), banka = Gk.NoviKonto("2000", "Banka");
            DateTime d = new DateTime(_o.Godina, 6, 11);
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmAnalizaPoslovanja()))
            {
                // The year's entry in _podaci is read through reflection on the Prihodi, Rashodi
                // and Gotovina properties, so those names must stay. A missing year gives null
                // from the IDictionary indexer, and the test then fails with a
                // NullReferenceException.
                Func<decimal[]> stanje = () =>
                {
                    var p = ((IDictionary)Gk.Polje(f, "_podaci"))[_o.Godina];
                    return new[] { "Prihodi", "Rashodi", "Gotovina" }.Select(n => (decimal)p.GetType().GetProperty(n).GetValue(p)).ToArray();
                };
                var prije = stanje();
                Gk.Nalog(d, "IZF", (banka, "-", 0, 40m, 0m, "AN-1"), (prihod, "-", 0, 0m, 40m, "AN-1"));
                Gk.Nalog(d, "MEM", (trosak, "-", 0, 30m, 0m, "AN-2"), (banka, "-", 0, 0m, 30m, "AN-2"));
                // This storno reverses the 30 expense, so net expenses move by 30 − 30 = 0 and the
                // bank gets its 30 back.
                Gk.Nalog(d, "MEM", (trosak, "-", 0, 0m, 30m, "AN-2"), (banka, "-", 0, 30m, 0m, "AN-2"));   // its storno, sides swapped as the GRID writes it
                Gk.Nalog(d, "ZAK", (prihod, "-", 0, 40m, 0m, "ZAK"), (Gk.NoviKonto("790", "Rezultat"), "-", 0, 0m, 40m, "ZAK"));
                Gk.Klikni(f, "Analiziraj");
                // The expected values are revenue 40 (the ZAK debit of 40 must not cancel it),
                // expenses 0 after the storno, and cash 40 − 30 + 30 = 40 on the class-20 account
                // 2000.
                Assert.Equal(new[] { 40m, 0m, 40m }, stanje().Select((v, i) => v - prije[i]));
            }
        }

        [Fact]
        public void PDV_100_leaves_out_the_closing_nalog_and_capital_and_posts_to_the_charts_VAT_accounts()
        {
            using (var dlg = new Dijalozi())
            using (var f = Gk.Otvori(new FrmPdv100()))
            {
                ((NumericUpDown)Gk.Polje(f, "numGodina")).Value = _o.Godina;
                ((NumericUpDown)Gk.Polje(f, "numMjesec")).Value = 2;   // a month no other test posts in
                Func<decimal[]> polja = () => new[] { "p01", "p11" }.Select(p => (decimal)Gk.Pozovi(Gk.Polje(f, p), "DajIznos")).ToArray();
                Gk.Klikni(f, "Izračunaj");
                var prije = polja();
                DateTime d = new DateTime(_o.Godina, 2, 20);
                string prihod = Gk.NoviKonto("6110", "Prihod");
                Gk.Nalog(d, "IZF", (Gk.NoviKonto("2110", "Kupci"), "-", 0, 117m, 0m, "P-1"), (prihod, "-", 0, 0m, 100m, "P-1"), (Gk.NoviKonto("4700", "Obaveze za PDV"), "-", 0, 0m, 17m, "P-1"));
                Gk.Nalog(d, "MEM", (Gk.NoviKonto("2000", "Banka"), "-", 0, 20m, 0m, "P-2"), (Gk.NoviKonto("300", "Osnovni kapital"), "-", 0, 0m, 20m, "P-2"));
                Gk.Nalog(d, "ZAK", (prihod, "-", 0, 100m, 0m, "ZAK"), (Gk.NoviKonto("790", "Rezultat"), "-", 0, 0m, 100m, "ZAK"));
                Gk.Klikni(f, "Izračunaj");
                // p01 must grow by exactly the 100 revenue base. The capital entry of 20 and the
                // ZAK debit of 100 must add nothing to either field.
                Assert.Equal(new[] { 100m, 0m }, polja().Select((v, i) => v - prije[i]));
                // p30 is read before the form books the obligation. Computing again afterwards
                // must give the same amount, so the form's own PDV nalog must not feed back into
                // the return.
                decimal zaUplatu = (decimal)Gk.Pozovi(Gk.Polje(f, "p30"), "DajIznos");
                Gk.Klikni(f, "PDV obavez");
                Gk.Klikni(f, "Izračunaj");   // the form's own posting of the obligation does not change the return
                Assert.Equal(zaUplatu, (decimal)Gk.Pozovi(Gk.Polje(f, "p30"), "DajIznos"));
                // This takes the highest PDV nalog number, which is the one the form just booked
                // only if no other PDV nalog was numbered after it.
                int br = Convert.ToInt32(Gk.Vrijednost("SELECT MAX(BRNAL) FROM dbo.OpisNaloga WHERE TIPNAL='PDV'"));
                // Every line of that nalog must use an account that exists in dbo.Konta.
                Assert.Equal(0, Convert.ToInt32(Gk.Vrijednost("SELECT COUNT(*) FROM dbo.GlavnaKnjiga g WHERE g.brnal=@p0 AND NOT EXISTS (SELECT 1 FROM dbo.Konta k WHERE k.konto=g.konto)", br)));
            }
        }
    }
}
