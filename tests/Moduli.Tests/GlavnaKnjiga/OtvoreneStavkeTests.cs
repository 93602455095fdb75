/*
 * Checks open items for partners. An invoice stays open until a same-partner payment closes it
 * through FIFO. Revenue lines without a partner never count as open. A compensation books each
 * side on its own partner and leaves the remainder open. Invoices are booked, then forms are
 * driven and their tables and the GlavnaKnjiga rows are inspected. The F type and fresh partners
 * keep the first test's FIFO away from other tests' rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Izvještaji › Otvorene stavke and Dospijeća, IOS › Automatski zatvori FIFO, Platni promet › Kompenzacije.</summary>
    [Collection("GlavnaKnjiga")]
    public class OtvoreneStavkeTests
    {
        private readonly DateTime _datum;
        public OtvoreneStavkeTests(GkOkolina o) { _datum = new DateTime(o.Godina, 5, 5); }

        /// <summary>
        /// The table is copied before the using block disposes the form, so callers get rows that
        /// outlive it. A null sifra with an empty tip asks for every type.
        /// </summary>
        private static DataTable Otvorene(string tip, int? sifra)
        {
            using (var f = Gk.Otvori(new FrmOtvoreneStavkeErp(tip, sifra, null)))
                return ((DataTable)Gk.Polje(f, "_podaci")).Copy();
        }

        [Fact]
        public void An_invoice_is_open_until_FIFO_closes_it_with_the_payment_of_the_same_partner_and_lines_without_a_partner_are_never_open()
        {
            // a type of its own, so that FIFO over the type meets only this test's rows
            string kupci = Gk.NoviKonto("2120", "Kupci FIFO", "F"), banka = Gk.NoviKonto("1000", "Žiro račun");
            int kupac = Gk.NoviKomitent("F", "Kupac FIFO", kupci);
            string prihod = Gk.NoviKonto("6120", "Prihod");
            // racun keeps the invoice's nalog number, so its customer line (rbr 1) can be read
            // back after FIFO.
            int racun = Gk.Nalog(_datum, "IZF", (kupci, "F", kupac, 100m, 0m, "F-100"), (prihod, "-", 0, 0m, 100m, "F-100"));
            using (new Dijalozi())
            {
                // The invoice's single customer line is open for its full 100.
                Assert.Equal(100m, Otvorene("F", kupac).Rows.Cast<DataRow>().Single()["Otvoreno"]);
                // all types: the revenue line the GRID writes with '-' is no open item, in neither list
                Assert.DoesNotContain(Otvorene("", null).Rows.Cast<DataRow>(), r => Convert.ToString(r["Konto"]).Trim() == prihod);
                using (var f = Gk.Otvori(new FrmDospijecaErp()))
                    Assert.DoesNotContain(((DataTable)Gk.Polje(f, "_podaci")).Rows.Cast<DataRow>(), r => Convert.ToString(r["Tip"]).Trim() == "-");

                // Three days later the bank receives 100 and the customer's F account is credited
                // 100, an exact match for the invoice.
                Gk.Nalog(_datum.AddDays(3), "IZV", (banka, "-", 0, 100m, 0m, "IZV-1"), (kupci, "F", kupac, 0m, 100m, "IZV-1"));
                using (var ios = Gk.Otvori(new FrmIOS()))
                {
                    ((ComboBox)Gk.Polje(ios, "cmbTip")).SelectedValue = "F";
                    Gk.Klikni(ios, "Automatski zatvori FIFO");
                }
                // The 100 payment closes the 100 invoice exactly, so nothing of this partner
                // remains open.
                Assert.Empty(Otvorene("F", kupac).Rows);
                // The invoice line must record the full 100 as paid and carry Placeno = 1.
                var faktura = Gk.Upit("SELECT Uplaceno,Placeno FROM dbo.GlavnaKnjiga WHERE brnal=@p0 AND rbr=1", racun).Rows[0];
                Assert.Equal(100m, Convert.ToDecimal(faktura["Uplaceno"]));
                Assert.Equal(1, Convert.ToInt32(faktura["Placeno"]));
            }
        }

        [Fact]
        public void Compensation_posts_each_side_on_its_partners_own_type_and_leaves_the_rest_open()
        {
            string kupci = Gk.NoviKonto("2110", "Kupci", "K"), dobavljaci = Gk.NoviKonto("4320", "Dobavljači", "K");
            int kupac = Gk.NoviKomitent("K", "Kupac KOMP", kupci);
            // The supplier partner is of type K as well, so both sides of the compensation live on
            // type K and differ only by account and partner.
            int dobavljac = Gk.NoviKomitent("K", "Dobavljač KOMP", kupci, dobavljaci);   // type K: customer account, supplier account as protukonto
            // The advance credits the customer 30 without any invoice, so it gives the customer no
            // claim.
            Gk.Nalog(_datum.AddDays(-1), "IZV", (Gk.NoviKonto("2000", "Banka"), "-", 0, 30m, 0m, "AV-30"), (kupci, "K", kupac, 0m, 30m, "AV-30"));   // an advance: no claim
            Gk.Nalog(_datum, "IZF", (kupci, "K", kupac, 100m, 0m, "K-100"), (Gk.NoviKonto("6110", "Prihod"), "-", 0, 0m, 100m, "K-100"));
            Gk.Nalog(_datum, "ULF", (Gk.NoviKonto("5120", "Trošak"), "-", 0, 60m, 0m, "D-60"), (dobavljaci, "K", dobavljac, 0m, 60m, "D-60"));

            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmKompenzacije()))
            {
                // Each tuple loads one side of the compensation: claims for the customer and
                // obligations for the supplier, both under type K.
                foreach (var (tip, sifra, cmb, txt, ucitaj) in new[] { ("K", kupac, "cmbKompPotrTip", "txtKompPotrSifra", "Učitaj potr."), ("K", dobavljac, "cmbKompObavTip", "txtKompObavSifra", "Učitaj obav.") })
                {
                    ((ComboBox)Gk.Polje(f, cmb)).SelectedValue = tip;
                    var t = (TextBox)Gk.Polje(f, txt);
                    t.Text = sifra.ToString();
                    // The form's leave handling runs on the code box before loading, as when focus
                    // leaves it.
                    Gk.Pozovi(t, "OnLeave", EventArgs.Empty);
                    Gk.Klikni(f, ucitaj);
                }
                Gk.Klikni(f, "Izračunaj");
                Gk.Klikni(f, "Proknji");
                // the form reloads both sides: the supplier's invoice is closed, the customer's has 40 left
                Assert.DoesNotContain(Redovi(f, "gridObav"), r => Convert.ToString(r["Br.dok."]) == "D-60");
                // The supplier's 60 invoice is closed in full; the customer's 100 invoice keeps
                // 100 − 60 = 40.
                Assert.Equal(40m, Convert.ToDecimal(Redovi(f, "gridPotr").Single(r => Convert.ToString(r["Br.dok."]) == "K-100")["Ostatak"]));
                // Open amounts are signed, so the customer's open total is 40 − 30 = 10.
                Assert.Equal(10m, Otvorene("K", kupac).Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Otvoreno"])));   // 40 and the advance; the nalog's own rows are closed
            }
            // This finds the latest KOMP nalog that has a type-K line for this supplier.
            int komp = Convert.ToInt32(Gk.Vrijednost("SELECT MAX(g.brnal) FROM dbo.GlavnaKnjiga g JOIN dbo.OpisNaloga n ON n.BRNAL=g.brnal WHERE n.TIPNAL='KOMP' AND g.analitika=@p0 AND g.TipAnalitike='K'", dobavljac));
            var st = Gk.Upit("SELECT LTRIM(RTRIM(konto)) k,analitika,duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@p0 ORDER BY rbr", komp);
            // The first line debits 60 to the supplier account for the supplier, and the second
            // credits 60 to the customer account for the customer. Each side stays on its own
            // partner and account.
            Assert.Equal(dobavljaci, st.Rows[0]["k"]); Assert.Equal(dobavljac, Convert.ToInt32(st.Rows[0]["analitika"])); Assert.Equal(60m, Convert.ToDecimal(st.Rows[0]["duguje"]));
            Assert.Equal(kupci, st.Rows[1]["k"]); Assert.Equal(kupac, Convert.ToInt32(st.Rows[1]["analitika"])); Assert.Equal(60m, Convert.ToDecimal(st.Rows[1]["potrazuje"]));
        }

        /// <summary>
        /// The rows behind a grid's DataTable, found by the grid's member name.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<DataRow> Redovi(Form f, string grid)
        {
            return ((DataTable)((DataGridView)Gk.Polje(f, grid)).DataSource).Rows.Cast<DataRow>();
        }
    }
}
