/*
 * Books one invoice, 120 to a customer account with a partner against 120 of revenue, then opens
 * the trial balance and the account card for the whole working year. Both reports must show
 * exactly that 120.
 */
using System;
using System.Data;
using System.Linq;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Izvještaji › Bruto bilans and Izvještaji GK › Kartica konta of one posted nalog.</summary>
    [Collection("GlavnaKnjiga")]
    public class IzvjestajiTests
    {
        private readonly GkOkolina _o;
        public IzvjestajiTests(GkOkolina o) { _o = o; }

        [Fact]
        public void Trial_balance_and_account_card_carry_the_totals_of_the_nalog()
        {
            string kupci = Gk.NoviKonto("2110", "Kupci", "K"), prihod = Gk.NoviKonto("6110", "Prihod");
            int kupac = Gk.NoviKomitent("K", "Kupac bilans", kupci);
            DateTime od = new DateTime(_o.Godina, 1, 1), @do = new DateTime(_o.Godina, 12, 31);
            Gk.Nalog(new DateTime(_o.Godina, 4, 2), "IZF", (kupci, "K", kupac, 120m, 0m, "BB-1"), (prihod, "-", 0, 0m, 120m, "BB-1"));

            using (new Dijalozi())
            {
                using (var f = Gk.Otvori(new FrmBrutoBilansErp(od, @do, kupci, prihod)))
                {
                    var redovi = ((DataTable)Gk.Polje(f, "_podaci")).Rows.Cast<DataRow>();
                    var k = redovi.First(r => Convert.ToString(r["Konto"]) == kupci);   // the account's row; its "UKUPNO KONTO" row follows
                    var p = redovi.First(r => Convert.ToString(r["Konto"]) == prihod);
                    Assert.Equal(120m, k["Promet duguje"]); Assert.Equal(120m, k["Saldo"]);
                    // Saldo is debit minus credit, so the revenue account shows 0 − 120 = −120.
                    Assert.Equal(120m, p["Promet potražuje"]); Assert.Equal(-120m, p["Saldo"]);
                }
                using (var f = Gk.Otvori(new FrmKarticaKontaErp(kupci, od, @do)))
                {
                    var kartica = ((DataTable)Gk.Polje(f, "_podaci")).Rows.Cast<DataRow>().ToList();
                    // Single holds only while no other line in the year uses this account. The
                    // card must therefore list just the invoice's 120 debit.
                    Assert.Single(kartica);
                    Assert.Equal(120m, kartica[0]["Duguje"]); Assert.Equal(120m, kartica[0]["Saldo"]);
                }
            }
        }
    }
}
