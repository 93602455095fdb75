/*
 * Drives the partner list and the chart of accounts as a user would. It adds a record, changes it
 * through the form and, for partners, deletes it. After each save it reads dbo.Komitenti or
 * dbo.Konta directly to check what was stored. Names and account numbers carry random or
 * time-based suffixes so that runs do not collide with earlier data.
 */
using System;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Unos › Šifarnik komitenata and Unos › Kontni plan.</summary>
    [Collection("GlavnaKnjiga")]
    public class SifarniciTests
    {
        public SifarniciTests(GkOkolina o) { }

        [Fact]
        public void A_partner_is_added_changed_and_deleted()
        {
            // An eight-hex suffix makes the name unique, so the SIFRA lookup by NAZ1 returns this
            // partner alone.
            string naziv = "Partner CRUD " + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmKomitenti()))
            {
                Gk.Pozovi(f, "AkcijaNoviRed");
                ((ComboBox)Gk.Polje(f, "cmbTipForma")).SelectedValue = "K";
                ((TextBox)Gk.Polje(f, "txtNaz1")).Text = naziv;
                ((TextBox)Gk.Polje(f, "txtKonto")).Text = "2110";
                ((TextBox)Gk.Polje(f, "txtNaz5")).Text = "Sarajevo";
                Gk.Pozovi(f, "AkcijaSnimi");
                int sifra = Convert.ToInt32(Gk.Vrijednost("SELECT SIFRA FROM dbo.Komitenti WHERE TIP='K' AND NAZ1=@p0", naziv));

                ((TextBox)Gk.Polje(f, "txtTrazi")).Text = naziv;
                // Typing into txtTrazi must filter the grid so that this partner is row 0; the
                // town entered in txtNaz5 must appear under Grad.
                Assert.Equal("Sarajevo", ((DataGridView)Gk.Polje(f, "grid")).Rows[0].Cells["Grad"].Value);   // the list shows the town under Grad
                Gk.Pozovi(f, "IzmijeniOdabrani");
                ((TextBox)Gk.Polje(f, "txtNaz2")).Text = "Mostar";
                Gk.Pozovi(f, "AkcijaSnimi");
                // The change goes through IzmijeniOdabrani on the filtered row, so NAZ2 of the
                // same SIFRA must now read Mostar.
                Assert.Equal("Mostar", Gk.Vrijednost("SELECT NAZ2 FROM dbo.Komitenti WHERE TIP='K' AND SIFRA=@p0", sifra));

                Gk.Pozovi(f, "AkcijaObrisi");
                // After deletion the lookup returns null because no row with that code remains.
                Assert.Null(Gk.Vrijednost("SELECT SIFRA FROM dbo.Komitenti WHERE TIP='K' AND SIFRA=@p0", sifra));
            }
        }

        [Fact]
        public void An_account_is_added_to_the_chart_and_its_description_changed()
        {
            // This is 2190 followed by the last five digits of the current ticks, zero-padded;
            // ticks ending in 00042 give 219000042. Two runs with the same remainder would pick
            // the same account.
            string konto = "2190" + (DateTime.Now.Ticks % 100000).ToString("00000");
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmKonta()))
            {
                Gk.Pozovi(f, "AkcijaNoviRed");
                ((TextBox)Gk.Polje(f, "txtKonto")).Text = konto;
                ((TextBox)Gk.Polje(f, "txtOpis")).Text = "Ostala potraživanja";
                ((ComboBox)Gk.Polje(f, "cmbTipAnalitike")).SelectedValue = "K";
                Gk.Pozovi(f, "AkcijaSnimi");
                // The konto is trimmed on the database side before the comparison, and Rows[0]
                // throws if the save stored nothing.
                var red = Gk.Upit("SELECT opis,TipAnalitike,ZaKontiranje FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@p0", konto).Rows[0];
                Assert.Equal("K", red["TipAnalitike"].ToString().Trim());
                // A new account added with analytics type K must be stored with type K and
                // ZaKontiranje = 1.
                Assert.Equal(1, Convert.ToInt32(red["ZaKontiranje"]));

                ((TextBox)Gk.Polje(f, "txtTrazi")).Text = konto;
                var g = (DataGridView)Gk.Polje(f, "grid");
                g.Rows[0].Selected = true;
                // Only row 0 remains after filtering by the account number, so double-clicking row
                // 0 opens this account for editing.
                Gk.Pozovi(g, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));   // dvostruki klik = izmjena
                ((TextBox)Gk.Polje(f, "txtOpis")).Text = "Ostala kratkoročna potraživanja";
                Gk.Pozovi(f, "AkcijaSnimi");
                Assert.Equal("Ostala kratkoročna potraživanja", Gk.Vrijednost("SELECT opis FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@p0", konto));
            }
        }
    }
}
