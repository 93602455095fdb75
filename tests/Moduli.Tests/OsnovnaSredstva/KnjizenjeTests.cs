/*
 * Drives the fixed-asset module's posting screens and its DAL against the shared company database,
 * then checks the resulting rows, statuses, GK nalogs and report values. Each test creates its own
 * assets through Os.NovoSredstvo, which gives each one a unique inventory number, and posts
 * depreciation in its own month. Forms are opened, filled and clicked through the Os helpers.
 * Os.Odgovori answers every confirmation. The GK side is read back through GlavnaKnjigaDAL or
 * direct SQL. Storno steps come after the assertions on the posted nalog, because they undo
 * exactly what those assertions check.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Forms;
using OsnovnaSredstva.Models;
using Xunit;

namespace Moduli.Tests.OsnovnaSredstva
{
    /// <summary>Depreciation, revaluation, write-off, sale and purchase, their GK nalogs and storno, year transfer and reports (year 2026, a month per test).</summary>
    [Collection("GlavnaKnjiga")]
    public class KnjizenjeTests : IClassFixture<OsTestBaza>
    {
        /// <summary>
        /// xUnit constructs the class anew for each fact, so every test gets its own DAL objects.
        /// _gk reads back GK nalogs, their lines and their balance.
        /// </summary>
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();
        private readonly GlavnaKnjigaDAL _gk = new GlavnaKnjigaDAL();

        /// <summary>
        /// Runs report number izvjestaj of IzvjestajiForm the way a user would. It picks the report
        /// in the combo, sets the period to the whole of 2026, invokes the private UcitajIzvjestaj
        /// and returns the DataTable bound to the result grid. The period is fixed, so a report
        /// keyed by year also needs the form's year field set before the call.
        /// </summary>
        private static DataTable Izvjestaj(IzvjestajiForm f, int izvjestaj)
        {
            Os.Polje<ComboBox>(f, "_cmbIzvjestaj").SelectedIndex = izvjestaj;
            Os.Polje<DateTimePicker>(f, "_dtOd").Value = new DateTime(2026, 1, 1);
            Os.Polje<DateTimePicker>(f, "_dtDo").Value = new DateTime(2026, 12, 31);
            Os.Pozovi(f, "UcitajIzvjestaj");
            // The cast expects the grid to be bound directly to a DataTable.
            return (DataTable)Os.Polje<DataGridView>(f, "_grid").DataSource;
        }

        /// <summary>
        /// Finds the one row whose kolona, as text, equals vrijednost as text, so an int ID matches
        /// a numeric column. Single throws on no match or on several matches, so a missing or
        /// doubled asset fails the test here.
        /// </summary>
        private static DataRow RedZa(DataTable t, string kolona, object vrijednost) =>
            t.Rows.Cast<DataRow>().Single(r => r[kolona].ToString() == vrijednost.ToString());

        [Fact]
        public void Depreciation_of_a_month_follows_each_method_and_goes_to_the_GK_as_a_balanced_AMO_nalog()
        {
            // Three assets that differ only in method: cost 1200, rate 20 %, value correction
            // already 200.
            int lin = Os.NovoSredstvo(1200m, 20m, MetodaAmortizacije.Proporcionalna, 200m);
            int deg = Os.NovoSredstvo(1200m, 20m, MetodaAmortizacije.Degresivna, 200m);
            int fun = Os.NovoSredstvo(1200m, 20m, MetodaAmortizacije.FunkcionalnaNorma, 200m);
            // For March 2026 the expected amounts agree with 1200 × 20 % / 12 = 20 for the linear
            // and functional methods. For the degressive method they agree with (1200 − 200) × 20
            // % / 12 = 16.67.
            var obracun = _dal.IzracunajAmortizacijuZaMjesec(2026, 3);
            Assert.Equal(20.00m, Convert.ToDecimal(RedZa(obracun, "ID", lin)["MjesecnaAmortizacija"]));
            Assert.Equal(16.67m, Convert.ToDecimal(RedZa(obracun, "ID", deg)["MjesecnaAmortizacija"]));
            Assert.Equal(20.00m, Convert.ToDecimal(RedZa(obracun, "ID", fun)["MjesecnaAmortizacija"]));

            foreach (var id in new[] { lin, deg, fun })   // as AmortizacijaForm posts each row of the month
            {
                var r = RedZa(obracun, "ID", id);
                // Each posting passes the month's amount, the cost, the correction held before it,
                // the debit konto 541, the correction konto 0292 and the document number.
                _dal.KnjiziAmortizaciju(id, 2026, 3, Convert.ToDecimal(r["MjesecnaAmortizacija"]), 1200m, 200m, "541", "0292", "AMO-2026-03");
            }
            // The correction grows by the posted month: 200 + 20 = 220.
            Assert.Equal(220m, Convert.ToDecimal(_dal.DobaviSredstvoPoID(lin)["IspravkaVrijednosti"]));
            // Posting the same asset and month a second time must fail, even with the updated
            // correction passed in.
            Assert.ThrowsAny<Exception>(() => _dal.KnjiziAmortizaciju(lin, 2026, 3, 20m, 1200m, 220m, "541", "0292", "AMO-2026-03"));

            var f = new KnjizenjUGKForm();
            f.Show();
            // The month combo is found as the one with 12 items, and index 2 is March. The year is
            // the form's first NumericUpDown.
            Os.Sve(f).OfType<ComboBox>().First(c => c.Items.Count == 12).SelectedIndex = 2;
            Os.Sve(f).OfType<NumericUpDown>().First().Value = 2026;
            Os.Klikni(f, "Učitaj");
            // Os.Odgovori answers the confirmation with Yes. The nalog number is then stored on
            // each posted depreciation row, where the next line reads it.
            Os.Odgovori(() => Os.Klikni(f, "Knjiži SVE u GK"));
            int brnal = Convert.ToInt32(_dal.DobaviStavkeAmortizacije(lin, 2026, 3).Rows[0]["GK_BrNal"]);
            var bilans = _gk.ProvjeriBilans(brnal);
            Assert.True(bilans.Balancirano);
            // A debit total of 20 + 16.67 + 20 = 56.67 shows that all three assets landed in this
            // one nalog.
            Assert.Equal(56.67m, bilans.Duguje);
            Assert.Equal("AMO", _gk.PregledNalogaOS(tipNal: "AMO").Select($"BRNAL={brnal}")[0]["TIPNAL"]);

            // With the "only unposted" filter off, the posted asset is listed again, so its posted
            // flag can be read.
            Os.Sve(f).OfType<CheckBox>().First(c => c.Text.StartsWith("Prikaži samo neknjižene")).Checked = false;
            Os.Klikni(f, "Učitaj");
            Os.Klikni(f, "Učitaj");
            var grid = Os.Sve(Os.Polje<TabControl>(f, "_tab").TabPages[0]).OfType<DataGridView>().First();
            var red = grid.Rows.Cast<DataGridViewRow>().First(x => x.Cells["InvBroj"].Value.ToString() == _dal.DobaviSredstvoPoID(lin)["InvBroj"].ToString());
            // The posted flag is displayed through cell formatting, so FormattedValue is compared,
            // not Value.
            Assert.Equal("✅ Da", red.Cells["KnjizenoUGK"].FormattedValue);

            Os.Polje<TabControl>(f, "_tab").SelectedIndex = 2;   // Pregled GK naloga: a click on the nalog's row, then Storno
            var pregled = Os.Polje<TabControl>(f, "_tab").TabPages[2];
            var nalozi = Os.Sve(pregled).OfType<DataGridView>().First();
            Os.Klikni(pregled, "Prikaži");
            // Putting the current cell on the nalog's row is what makes Storno act on that nalog.
            nalozi.CurrentCell = nalozi.Rows.Cast<DataGridViewRow>().First(x => x.Cells["BRNAL"].Value.ToString() == brnal.ToString()).Cells["OPIS"];
            Os.Odgovori(() => Os.Klikni(pregled, "Storno"));
            f.Close();
            // Storno unlinks the depreciation row from the GK: the nalog number goes back to NULL
            // and the posted flag to 0.
            Assert.Equal(DBNull.Value, _dal.DobaviStavkeAmortizacije(lin, 2026, 3).Rows[0]["GK_BrNal"]);
            Assert.Equal(0, Convert.ToInt32(_dal.DobaviStavkeAmortizacije(lin, 2026, 3).Rows[0]["KnjizenoUGKInt"]));
        }

        [Fact]
        public void Posting_the_checked_asset_of_a_sorted_depreciation_grid_posts_that_asset_only()
        {
            // Two identical assets, of which only the first gets checked.
            int oznacen = Os.NovoSredstvo(1200m, 20m), drugi = Os.NovoSredstvo(1200m, 20m);
            var f = new AmortizacijaForm();
            f.Show();
            Os.Polje<NumericUpDown>(f, "numGodina").Value = 2026;
            // Index 7 is August.
            Os.Polje<ComboBox>(f, "cmbMjesec").SelectedIndex = 7;
            Os.Klikni(f, "Izračunaj");
            var grid = Os.Polje<DataGridView>(f, "_grid");
            grid.Sort(grid.Columns["InvBroj"], System.ComponentModel.ListSortDirection.Descending);   // a click on the column header
            // The check box is set by the bound ID, not by grid position, because after sorting
            // the grid order differs from the DataTable order.
            foreach (DataGridViewRow r in grid.Rows)
                r.Cells["Odaberi"].Value = Convert.ToInt32(((DataRowView)r.DataBoundItem)["ID"]) == oznacen;
            Os.Odgovori(() => Os.Klikni(f, "Knjiži odabrane"));
            f.Close();
            // Exactly one August row exists for the checked asset and none for the other.
            Assert.Equal(1, _dal.DobaviStavkeAmortizacije(oznacen, 2026, 8).Rows.Count);
            Assert.Equal(0, _dal.DobaviStavkeAmortizacije(drugi, 2026, 8).Rows.Count);
        }

        [Fact]
        public void A_konto_typed_into_the_GK_posting_grid_is_the_one_posted()
        {
            int id = Os.NovoSredstvo(1200m, 20m);
            // A September posting made straight through the DAL, so it still has no nalog.
            _dal.KnjiziAmortizaciju(id, 2026, 9, 20m, 1200m, 0m, "541", "0292", "AMO-2026-09");
            var f = new KnjizenjUGKForm();
            f.Show();
            // Index 8 is September.
            Os.Sve(f).OfType<ComboBox>().First(c => c.Items.Count == 12).SelectedIndex = 8;
            Os.Sve(f).OfType<NumericUpDown>().First().Value = 2026;
            Os.Klikni(f, "Učitaj");
            var grid = Os.Sve(Os.Polje<TabControl>(f, "_tab").TabPages[0]).OfType<DataGridView>().First();
            grid.CurrentCell = grid.Rows[0].Cells["KontoAmortizacije"];   // as the hint under the grid says
            grid.BeginEdit(true);
            // Typing through the editing control and then calling EndEdit commits the value the
            // way a user's edit does. The assertion below expects the nalog to carry 542, not the
            // stored 541.
            grid.EditingControl.Text = "542";
            grid.EndEdit();
            Os.Odgovori(() => Os.Klikni(f, "Knjiži SVE u GK"));
            f.Close();
            int brnal = Convert.ToInt32(_dal.DobaviStavkeAmortizacije(id, 2026, 9).Rows[0]["GK_BrNal"]);
            // The month's 20 is debited on the typed konto 542.
            Assert.Equal(20m, Convert.ToDecimal(_gk.StavkeNaloga(brnal).Select("Konto='542'")[0]["duguje"]));
        }

        [Fact]
        public void A_purchase_goes_to_the_GK_as_a_balanced_NAB_nalog_with_its_VAT_line_and_shows_in_the_open_nalog_list()
        {
            var gkf = new KnjizenjUGKForm();   // opened before the purchase: its "Do" carries the time of day it opened
            gkf.Show();
            // Cost 5000. The expected VAT line of 850 is 17 % of 5000, and the debit total is 5000
            // + 850 = 5850.
            int id = Os.NovoSredstvo(5000m, 20m);
            var f = new OsnovnoSredstvoForm(id);
            Os.Polje<TextBox>(f, "_txtKontoDobTab5").Text = "4320";
            Os.Polje<TextBox>(f, "_txtKontoPDVUlazniTab5").Text = "2700";
            // The supplier konto 4320 and the input VAT konto 2700 are typed into the purchase
            // tab, then the handler runs as if clicked.
            Os.Odgovori(() => Os.Pozovi(f, "BtnKnjiziGK_Click", null, EventArgs.Empty));
            var pregled = Os.Polje<TabControl>(gkf, "_tab").TabPages[2];
            Os.Klikni(pregled, "Prikaži");
            var nalozi = (DataTable)Os.Sve(pregled).OfType<DataGridView>().First().DataSource;
            gkf.Close();
            // The nalog is found by its description, which carries the asset's inventory number.
            int brnal = Convert.ToInt32(nalozi.Select($"OPIS='Nabavka OS {_dal.DobaviSredstvoPoID(id)["InvBroj"]}'")[0]["BRNAL"]);
            var bilans = _gk.ProvjeriBilans(brnal);
            Assert.True(bilans.Balancirano);
            Assert.Equal(5850m, bilans.Duguje);
            Assert.Equal(850m, Convert.ToDecimal(_gk.StavkeNaloga(brnal).Select("Konto='2700'")[0]["duguje"]));
            var dob = DatabaseManager.Instance.IzvrsiUpit("SELECT TipAnalitike, analitika, potrazuje FROM GlavnaKnjiga WHERE brnal=@b AND RTRIM(konto)='4320'",
                new System.Data.SqlClient.SqlParameter("@b", brnal)).Rows[0];   // no supplier šifra: the line stays without a partner
            // The supplier line has type '-', analitika 0, and the full 5850 as credit.
            Assert.Equal(("-", "0", 5850m), (dob[0].ToString().Trim(), dob[1].ToString().Trim(), Convert.ToDecimal(dob[2])));
        }

        [Fact]
        public void A_revaluation_raises_value_and_reserve_and_goes_to_the_GK_as_a_balanced_REV_nalog()
        {
            // Cost 1000 with correction 200, so the present value is 800.
            int id = Os.NovoSredstvo(1000m, 20m, ispravka: 200m);
            var f = new RevalorizacijaForm();
            f.Show();
            var cmb = Os.Polje<ComboBox>(f, "cmbSredstvo");
            // The asset is selected through the ID of its ComboBoxItem.
            cmb.SelectedItem = cmb.Items.OfType<ComboBoxItem>().First(i => i.ID == id);
            // A coefficient of 1.1 takes the cost from 1000 to 1100 and the correction from 200 to
            // 220. The reserve gets the rise of present value: (1100 − 220) − 800 = 80.
            Os.Polje<NumericUpDown>(f, "numKoeficijent").Value = 1.1m;
            Os.Odgovori(() => Os.Pozovi(f, "BtnKnjiziJedno_Click", null, EventArgs.Empty));
            f.Close();
            var os = _dal.DobaviSredstvoPoID(id);
            Assert.Equal(1100m, Convert.ToDecimal(os["NabavnaVrijednost"]));
            Assert.Equal(220m, Convert.ToDecimal(os["IspravkaVrijednosti"]));
            Assert.Equal(80m, Convert.ToDecimal(os["RevalorizacijskaRezerva"]));

            var gkf = new KnjizenjUGKForm();
            gkf.Show();
            // Tab 1 of the GK form lists revaluations. The asset's row is selected before
            // Proknjizi is clicked.
            var tab = Os.Polje<TabControl>(gkf, "_tab").TabPages[1];
            var grid = Os.Sve(tab).OfType<DataGridView>().First();
            Os.Odaberi(grid, "InvBroj", os["InvBroj"]);
            Os.Odgovori(() => Os.Klikni(tab, "Proknjizi u GK"));
            gkf.Close();
            var rev = DatabaseManager.Instance.IzvrsiUpit("SELECT GK_BrNal FROM StavkeRevalorizacije WHERE OsnovnoSredstvoID=@id",
                new System.Data.SqlClient.SqlParameter("@id", id)).Rows[0];
            var bilans = _gk.ProvjeriBilans(Convert.ToInt32(rev["GK_BrNal"]));
            Assert.True(bilans.Balancirano);
            // The expected debit total of 120 equals the 100 rise of cost plus the 20 rise of
            // correction.
            Assert.Equal(120m, bilans.Duguje);
        }

        [Fact]
        public void A_purchase_whose_VAT_konto_is_not_in_the_chart_is_not_posted()
        {
            int id = Os.NovoSredstvo(5000m, 20m);
            var f = new OsnovnoSredstvoForm(id);
            Os.Polje<TextBox>(f, "_txtKontoDobTab5").Text = "4320";
            // 2799 is a konto absent from the chart, and the posting must stop with a message that
            // names it.
            Os.Polje<TextBox>(f, "_txtKontoPDVUlazniTab5").Text = "2799";
            var poruke = Os.Odgovori(() => Os.Pozovi(f, "BtnKnjiziGK_Click", null, EventArgs.Empty));
            Assert.Contains(poruke, p => p.Contains("'2799'"));
            // No NAB nalog with this asset's description exists afterwards.
            Assert.Empty(_gk.PregledNalogaOS(tipNal: "NAB").Select($"OPIS='Nabavka OS {_dal.DobaviSredstvoPoID(id)["InvBroj"]}'"));
        }

        [Fact]
        public void Deleting_an_unposted_revaluation_gives_back_value_correction_and_reserve()
        {
            int id = Os.NovoSredstvo(1000m, 20m, ispravka: 200m);
            // The revaluation goes through the DAL only, so it has no nalog and is listed as
            // unposted.
            _dal.KnjiziRevalorizaciju(id, new DateTime(2026, 7, 1), 1.1m, 1000m, 200m, "", "REV-7");
            var gkf = new KnjizenjUGKForm();
            gkf.Show();
            var tab = Os.Polje<TabControl>(gkf, "_tab").TabPages[1];
            Os.Odaberi(Os.Sve(tab).OfType<DataGridView>().First(), "InvBroj", _dal.DobaviSredstvoPoID(id)["InvBroj"]);
            Os.Odgovori(() => Os.Klikni(tab, "Obriši odabranu"));
            gkf.Close();
            var os = _dal.DobaviSredstvoPoID(id);
            // Deleting it undoes the 1.1 revaluation: cost back to 1000, correction back to 200,
            // reserve back to 0.
            Assert.Equal((1000m, 200m, 0m), (Convert.ToDecimal(os["NabavnaVrijednost"]), Convert.ToDecimal(os["IspravkaVrijednosti"]), Convert.ToDecimal(os["RevalorizacijskaRezerva"])));
        }

        [Fact]
        public void Write_off_and_sale_post_a_RAS_nalog_set_the_status_and_enter_the_register_and_their_storno_takes_them_back()
        {
            // The write-off asset, 1000 with correction 400, leaves 600. The sold asset, 2000 with
            // correction 500, sells at 1800 for a gain of 1800 − 1500 = 300.
            int otpis = Os.NovoSredstvo(1000m, 20m, ispravka: 400m);
            int prodaja = Os.NovoSredstvo(2000m, 20m, ispravka: 500m);
            string invOtpis = _dal.DobaviSredstvoPoID(otpis)["InvBroj"].ToString(), invProdaja = _dal.DobaviSredstvoPoID(prodaja)["InvBroj"].ToString();
            var izvjestaji = new IzvjestajiForm();
            // Report 11 gives a Razlika for kontos 022 and 0292. The two values are joined into
            // one string, so the states before and after can be compared in a single assertion.
            string Razlike() { var t = Izvjestaj(izvjestaji, 11); return string.Join(" / ", new[] { "022", "0292" }.Select(k => RedZa(t, "Konto", k)["Razlika (KM)"])); }
            string razlikePrije = Razlike();   // Usklađenje s GK before the write-off and sale
            var f = new RashodForm();
            f.Show();
            var tabovi = Os.Sve(f).OfType<TabControl>().First();
            // Odaberi OS opens a picker form; drugaForma selects the asset's row in the picker's
            // grid and clicks its Odaberi button.
            void OdaberiOS(TabPage tab, string inv) => Os.Odgovori(() => Os.Klikni(tab, "Odaberi OS"), drugaForma: d =>
            {
                Os.Odaberi(Os.Sve(d).OfType<DataGridView>().First(), "InvBroj", inv);
                Os.Klikni(d, "Odaberi");
            });

            var tRashod = tabovi.TabPages[0];
            OdaberiOS(tRashod, invOtpis);
            // Os.Uz finds each input by the label to its left on the tab.
            Os.Uz<DateTimePicker>(tRashod, "Datum rashoda:").Value = new DateTime(2026, 6, 15);
            Os.Uz<TextBox>(tRashod, "Broj dokumenta:").Text = "OTP-7";
            Os.Odgovori(() => Os.Klikni(tRashod, "Proknjizi rashod u GK"));

            var tProdaja = tabovi.TabPages[1];
            OdaberiOS(tProdaja, invProdaja);
            Os.Uz<DateTimePicker>(tProdaja, "Datum fakture:").Value = new DateTime(2026, 6, 16);
            Os.Uz<NumericUpDown>(tProdaja, "Prodajna cijena").Value = 1800m;
            Os.Uz<TextBox>(tProdaja, "Konto kupca:").Text = "2110";
            Os.Uz<TextBox>(tProdaja, "Kupac:").Text = "7";   // as the customer picker fills it
            Os.Uz<TextBox>(tProdaja, "Broj fakture:").Text = "IF-7";
            Os.Odgovori(() => Os.Klikni(tProdaja, "Proknjizi prodaju u GK"));
            f.Close();

            // Status 3 after the write-off, 2 after the sale.
            Assert.Equal(3, Convert.ToInt32(_dal.DobaviSredstvoPoID(otpis)["Status"]));
            Assert.Equal(2, Convert.ToInt32(_dal.DobaviSredstvoPoID(prodaja)["Status"]));
            // Report 14 holds one row per written-off or sold asset, with its document, remaining
            // value, gain or loss and GK flag.
            var registar = Izvjestaj(izvjestaji, 14);
            var r1 = RedZa(registar, "Inv. broj", invOtpis);
            Assert.Equal("OTP-7", r1["Temeljnica"]);
            Assert.Equal(600m, Convert.ToDecimal(r1["Ostatak vrijednosti KM"]));
            Assert.Equal("DA", r1["GK"]);
            var r2 = RedZa(registar, "Inv. broj", invProdaja);
            Assert.Equal(300m, Convert.ToDecimal(r2["Dobit/Gubitak KM"]));

            var gkf = new KnjizenjUGKForm();
            gkf.Show();
            Os.Polje<TabControl>(gkf, "_tab").SelectedIndex = 2;   // Pregled GK naloga: storno of each RAS nalog
            var pregled = Os.Polje<TabControl>(gkf, "_tab").TabPages[2];
            var nalozi = Os.Sve(pregled).OfType<DataGridView>().First();
            foreach (var inv in new[] { invOtpis, invProdaja })
            {
                // The RAS nalog number is read from the asset's write-off record.
                int brnal = Convert.ToInt32(DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT r.GK_BrNal FROM RashodSredstava r JOIN OsnovnaSredstva os ON os.ID=r.OsnovnoSredstvoID WHERE os.InvBroj=@i",
                    new System.Data.SqlClient.SqlParameter("@i", inv)).Rows[0][0]);
                Assert.True(_gk.ProvjeriBilans(brnal).Balancirano);
                Assert.Equal(0, Convert.ToInt32(DatabaseManager.Instance.IzvrsiUpit("SELECT COUNT(*) FROM GlavnaKnjiga WHERE brnal=@b AND TipAnalitike NOT IN ('-','K')",
                    new System.Data.SqlClient.SqlParameter("@b", brnal)).Rows[0][0]));   // a line without a partner carries the no-partner type '-'
                // The nalog list is reloaded for each asset before its row is selected and
                // reversed.
                Os.Klikni(pregled, "Prikaži");
                nalozi.CurrentCell = nalozi.Rows.Cast<DataGridViewRow>().First(x => x.Cells["BRNAL"].Value.ToString() == brnal.ToString()).Cells["OPIS"];
                Os.Odgovori(() => Os.Klikni(pregled, "Storno"));
            }
            gkf.Close();

            foreach (var id in new[] { otpis, prodaja })   // active again (Status 1, which the write-off picker offers), without a write-off date
            {
                Assert.Equal(1, Convert.ToInt32(_dal.DobaviSredstvoPoID(id)["Status"]));
                Assert.Equal(DBNull.Value, _dal.DobaviSredstvoPoID(id)["DatumRashoda"]);
            }
            // After both stornos, the differences on 022 and 0292 are the same as before the
            // write-off and sale.
            Assert.Equal(razlikePrije, Razlike());
            var kupac = DatabaseManager.Instance.IzvrsiUpit("SELECT COUNT(*), SUM(duguje-potrazuje) FROM GlavnaKnjiga WHERE TipAnalitike='K' AND analitika=7 AND brojdok LIKE @d",
                new System.Data.SqlClient.SqlParameter("@d", "RAS-" + invProdaja + "%")).Rows[0];   // the customer's claim and its storno net to 0
            // Two customer lines remain, the claim and its storno, and they sum to 0.
            Assert.Equal((2, 0m), (Convert.ToInt32(kupac[0]), Convert.ToDecimal(kupac[1])));
            // After storno, neither asset appears in report 14.
            Assert.DoesNotContain(Izvjestaj(izvjestaji, 14).Rows.Cast<DataRow>(), r => r["Inv. broj"].ToString() == invOtpis || r["Inv. broj"].ToString() == invProdaja);
            izvjestaji.Close();
        }

        [Fact]
        public void Year_transfer_names_an_asset_without_December_depreciation_until_it_is_posted()
        {
            // This asset has no December depreciation yet.
            int id = Os.NovoSredstvo(1200m, 20m);
            string inv = _dal.DobaviSredstvoPoID(id)["InvBroj"].ToString();
            var f = new PrijenosGodineForm();
            f.Show();
            Os.Polje<NumericUpDown>(f, "numStaraGodina").Value = 2026;
            // BtnProvjeri_Click writes its check to rtbLog, listing an asset without December
            // depreciation as a "• " line with its inventory number.
            Os.Odgovori(() => Os.Pozovi(f, "BtnProvjeri_Click", null, EventArgs.Empty));
            Assert.Contains("• " + inv, Os.Polje<RichTextBox>(f, "rtbLog").Text);

            // Once December is posted the asset is no longer listed, and the year's grid shows its
            // 20 as depreciation in the year.
            _dal.KnjiziAmortizaciju(id, 2026, 12, 20m, 1200m, 0m, "541", "0292", "AMO-2026-12");
            Os.Odgovori(() => Os.Pozovi(f, "BtnProvjeri_Click", null, EventArgs.Empty));
            Assert.DoesNotContain("• " + inv, Os.Polje<RichTextBox>(f, "rtbLog").Text);
            var bilans = (DataTable)Os.Polje<DataGridView>(f, "_grid").DataSource;
            Assert.Equal(20m, Convert.ToDecimal(RedZa(bilans, "Inv. broj", inv)["Amo u god. KM"]));
            f.Close();
        }

        [Fact]
        public void Reports_show_an_assets_book_values_and_its_depreciation_in_the_period()
        {
            // Cost 1000, rate 12 %, correction 250. The May posting of 10 equals 1000 × 12 % / 12.
            int id = Os.NovoSredstvo(1000m, 12m, ispravka: 250m);
            string inv = _dal.DobaviSredstvoPoID(id)["InvBroj"].ToString();
            _dal.KnjiziAmortizaciju(id, 2026, 5, 10m, 1000m, 250m, "541", "0292", "AMO-2026-05");
            var f = new IzvjestajiForm();
            f.Show();
            // Report 0 shows cost 1000, correction 250 + 10 = 260 and present value 1000 − 260 =
            // 740.
            var knjiga = RedZa(Izvjestaj(f, 0), "Inv. broj", inv);
            Assert.Equal(1000m, Convert.ToDecimal(knjiga["Nab. vrij. KM"]));
            Assert.Equal(260m, Convert.ToDecimal(knjiga["Ispravka KM"]));
            Assert.Equal(740m, Convert.ToDecimal(knjiga["Sadašnja KM"]));
            var period = Izvjestaj(f, 12);
            f.Close();
            // Report 12 over 2026 must hold a row with the inventory number and a decimal 10.
            // Values are matched without naming columns.
            Assert.Contains(period.Rows.Cast<DataRow>(), r => r.ItemArray.Any(v => v.ToString() == inv) && r.ItemArray.Any(v => v is decimal d && d == 10m));
        }

        [Fact]
        public void The_yearly_depreciation_report_of_a_past_year_ends_with_that_years_value()
        {
            // Activated in January 2025; 1200 × 10 % / 12 gives 10 a month.
            int id = Os.NovoSredstvo(1200m, 10m, aktivacija: new DateTime(2025, 1, 10));
            _dal.KnjiziAmortizaciju(id, 2025, 12, 10m, 1200m, 0m, "541", "0292", "AMO-2025-12");
            // A January 2026 posting is added as well, and it must not count in the 2025 report.
            _dal.KnjiziAmortizaciju(id, 2026, 1, 10m, 1200m, 10m, "541", "0292", "AMO-2026-01");
            var f = new IzvjestajiForm();
            f.Show();
            // Report 5 takes its year from _numGodina. For 2025 it should end at 1200 − 10 = 1190,
            // after the December 2025 posting only.
            Os.Polje<NumericUpDown>(f, "_numGodina").Value = 2025;
            var red = RedZa(Izvjestaj(f, 5), "InvBroj", _dal.DobaviSredstvoPoID(id)["InvBroj"]);
            f.Close();
            Assert.Equal(1190m, Convert.ToDecimal(red["SadašnjaVrijednost"]));
        }
    }
}
