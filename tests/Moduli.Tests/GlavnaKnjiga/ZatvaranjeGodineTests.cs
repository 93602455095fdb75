/*
 * Tests the business-year close on a past year that has no ZAK nalog yet, posting income and
 * expenses there. A simulated close must post nothing; a real close posts one ZAK nalog and a
 * repeated close is refused until that nalog is reversed. The second test checks that a revenue
 * account with a debit balance is zeroed and netted into the profit. Both tests set the year and
 * the 790 and 340 accounts and load the overview before each close.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>FINA / Godina › Zatvaranje poslovne godine.</summary>
    [Collection("GlavnaKnjiga")]
    public class ZatvaranjeGodineTests
    {
        private readonly int _godina;
        // a year before the working year that is not closed yet: no other test posts there, so the close meets only these rows
        public ZatvaranjeGodineTests(GkOkolina o)
        {
            // The loop walks back from the year before the working year until it finds a year
            // without a ZAK nalog. If that year is closed but the one before it is not, _godina
            // ends two years back. The loop has no lower bound.
            for (_godina = o.Godina - 1; Gk.Vrijednost("SELECT TOP 1 BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK' AND YEAR(DATUM)=@p0", _godina) != null; _godina--) { }
        }

        [Fact]
        public void The_simulation_posts_nothing_the_close_posts_one_ZAK_nalog_and_a_second_close_is_refused_until_the_first_is_reversed()
        {
            DateTime d = new DateTime(_godina, 9, 30);
            string prihod = Gk.NoviKonto("6110", "Prihod"), rashod = Gk.NoviKonto("5120", "Rashod"), banka = Gk.NoviKonto("1000", "Banka");
            Gk.Nalog(d, "IZF", (banka, "-", 0, 300m, 0m, "Z-1"), (prihod, "-", 0, 0m, 300m, "Z-1"));
            Gk.Nalog(d, "ULF", (rashod, "-", 0, 120m, 0m, "Z-2"), (banka, "-", 0, 0m, 120m, "Z-2"));
            string rezultat = Gk.NoviKonto("790", "Rezultat"), dobitak = Gk.NoviKonto("340", "Dobitak");
            // zak counts the ZAK nalogs of the chosen year, from OpisNaloga.
            Func<int> zak = () => Convert.ToInt32(Gk.Vrijednost("SELECT COUNT(*) FROM dbo.OpisNaloga WHERE TIPNAL='ZAK' AND YEAR(DATUM)=@p0", _godina));
            int prije = zak();
            // dobit is credit minus debit over classes 5 and 6 for the whole year; with only this
            // test's rows that is 300 − 120 = 180.
            decimal dobit = Convert.ToDecimal(Gk.Vrijednost("SELECT SUM(potrazuje-duguje) FROM dbo.GlavnaKnjiga WHERE YEAR(datnal)=@p0 AND LEFT(konto,1) IN ('5','6')", _godina));

            using (var dlg = new Dijalozi())
            using (var f = Gk.Otvori(new FrmZatvaranjePoslovanja()))
            {
                ((NumericUpDown)Gk.Polje(f, "numGodina")).Value = _godina;
                ((TextBox)Gk.Polje(f, "txtKontoRez")).Text = rezultat;
                ((TextBox)Gk.Polje(f, "txtKontoDob")).Text = dobitak;
                Gk.Klikni(f, "Učitaj pregled");
                ((CheckBox)Gk.Polje(f, "chkSimulacija")).Checked = true;
                Gk.Klikni(f, "Zatvori godinu");
                Assert.Contains("[Simulacija — Nalog zatvaranja " + _godina + "]", dlg.Poruke);
                // The simulation reports its nalog in a message but must leave the ZAK count
                // unchanged.
                Assert.Equal(prije, zak());

                ((CheckBox)Gk.Polje(f, "chkSimulacija")).Checked = false;
                Gk.Klikni(f, "Zatvori godinu");
                Assert.Equal(1, zak());
                int br = Convert.ToInt32(Gk.Vrijednost("SELECT MAX(BRNAL) FROM dbo.OpisNaloga WHERE TIPNAL='ZAK' AND YEAR(DATUM)=@p0", _godina));
                // The check runs only when the year had no close before. The close's credit to 340
                // must then equal the year's whole result dobit.
                if (prije == 0)
                    Assert.Equal(dobit, Convert.ToDecimal(Gk.Vrijednost("SELECT SUM(potrazuje) FROM dbo.GlavnaKnjiga WHERE brnal=@p0 AND LTRIM(RTRIM(konto))=@p1", br, dobitak)));

                // Posted after the close; the refused second close below must not take this entry
                // in.
                Gk.Nalog(d, "IZF", (banka, "-", 0, 50m, 0m, "Z-3"), (prihod, "-", 0, 0m, 50m, "Z-3"));   // posted after the close
                Gk.Klikni(f, "Učitaj pregled");
                Gk.Klikni(f, "Zatvori godinu");
                // The refusal message names the nalog number of the existing close.
                Assert.Contains(dlg.Poruke, p => p.StartsWith("Godina " + _godina + " je već zatvarana nalogom " + br));
                Assert.Equal(1, zak());

                // After the storno the close no longer counts, so a new close is allowed. The
                // count reaches 2 because the reversed ZAK nalog is still counted.
                using (var g = Gk.Otvori(new FrmKnjizenjeNalogaGrid(br))) Gk.Klikni(g, "Storno");   // a reversed close no longer counts
                Gk.Klikni(f, "Zatvori godinu");
                Assert.Equal(2, zak());
            }
        }

        [Fact]
        public void The_close_zeroes_a_revenue_account_with_a_debit_balance_and_nets_it_in_the_profit()
        {
            DateTime d = new DateTime(_godina, 10, 15);
            string prihod = Gk.NoviKonto("6110", "Prihod"), povrat = Gk.NoviKonto("6120", "Prihod, povrat"), banka = Gk.NoviKonto("1000", "Banka");
            Gk.Nalog(d, "IZF", (banka, "-", 0, 300m, 0m, "Z-4"), (prihod, "-", 0, 0m, 300m, "Z-4"));
            // The debit of 40 gives revenue account 6120 a debit balance, which the close must
            // still bring to zero.
            Gk.Nalog(d, "MEM", (povrat, "-", 0, 40m, 0m, "Z-5"), (banka, "-", 0, 0m, 40m, "Z-5"));
            string rezultat = Gk.NoviKonto("790", "Rezultat"), dobitak = Gk.NoviKonto("340", "Dobitak");
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmZatvaranjePoslovanja()))
            {
                ((NumericUpDown)Gk.Polje(f, "numGodina")).Value = _godina;
                ((TextBox)Gk.Polje(f, "txtKontoRez")).Text = rezultat;
                ((TextBox)Gk.Polje(f, "txtKontoDob")).Text = dobitak;
                Gk.Klikni(f, "Učitaj pregled");
                ((CheckBox)Gk.Polje(f, "chkSimulacija")).Checked = false;
                Gk.Klikni(f, "Zatvori godinu");
            }
            Func<string, decimal> saldo = k => Convert.ToDecimal(Gk.Vrijednost("SELECT SUM(duguje-potrazuje) FROM dbo.GlavnaKnjiga WHERE YEAR(datnal)=@p0 AND LTRIM(RTRIM(konto))=@p1", _godina, k));
            // After the close, 6110 (300 credit) and 6120 (40 debit) are zeroed and 790 nets to 0.
            // 340 keeps a saldo of −(300 − 40) = −260, the profit as a credit balance.
            Assert.Equal(new[] { 0m, 0m, 0m, -260m }, new[] { prihod, povrat, rezultat, dobitak }.Select(saldo));
        }
    }
}
