/*
 * Exercises the asset register and its code lists through their forms, driven by the Os helpers.
 * The tests cover entering, editing, listing and deleting an asset, filling a supplier from its
 * code, groups with their categories, locations, responsible persons, company settings and the
 * import form's SQL script. Each test creates its own records under unique names or codes from
 * Os.Jedinstveno. Results are checked through the DAL or with direct SQL through Red. The
 * inventory prefix, a shared setting the tests change, is put back in a finally block.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Forms;
using Xunit;

namespace Moduli.Tests.OsnovnaSredstva
{
    /// <summary>The register and its code lists, through the forms that MainForm opens.</summary>
    [Collection("GlavnaKnjiga")]
    public class SredstvaTests : IClassFixture<OsTestBaza>
    {
        private readonly OsnovnaSredstvaDAL _dal = new OsnovnaSredstvaDAL();

        private static DataRow Red(string sql, params object[] vrijednosti) => DatabaseManager.Instance.IzvrsiUpit(sql,
            vrijednosti.Select((v, i) => new System.Data.SqlClient.SqlParameter("@p" + i, v)).ToArray()).Rows.Cast<DataRow>().FirstOrDefault();

        [Fact]
        public void An_asset_is_entered_under_the_next_inventory_number_edited_with_its_own_rate_and_deleted()
        {
            // ID 0 opens the form for a new asset, with the next inventory number already filled
            // in.
            var nova = new OsnovnoSredstvoForm(0);
            string inv = Os.Polje<TextBox>(nova, "txtInvBroj").Text;
            Assert.Equal(_dal.GenerisiInvBroj(), inv);
            Os.Polje<TextBox>(nova, "txtNaziv").Text = "Laptop";
            var grupa = Os.Polje<ComboBox>(nova, "cmbGrupa");
            // Choosing group 022 fills the depreciation konto from that group.
            grupa.SelectedItem = grupa.Items.OfType<ComboBoxItem>().First(g => g.Row["Sifra"].ToString() == "022");
            Assert.Equal("541", Os.Polje<TextBox>(nova, "txtKontoAmortizacije").Text);
            Os.Polje<NumericUpDown>(nova, "numNabavna").Value = 2400m;
            Os.Polje<NumericUpDown>(nova, "numStopa").Value = 25m;
            Os.Odgovori(() => Os.Pozovi(nova, "BtnSpremi_Click", null, EventArgs.Empty));

            int id = Convert.ToInt32(_dal.DobaviSvaSredstva(inv).Rows[0]["ID"]);
            // Saving uses up the proposed number, so the generator now gives a different one.
            Assert.NotEqual(inv, _dal.GenerisiInvBroj());

            var uredi = new OsnovnoSredstvoForm(id);
            // Opening the saved asset shows its own 25 % rate.
            Assert.Equal(25m, Os.Polje<NumericUpDown>(uredi, "numStopa").Value);
            Os.Polje<TextBox>(uredi, "txtNaziv").Text = "Laptop Dell";
            Os.Odgovori(() => Os.Pozovi(uredi, "BtnSpremi_Click", null, EventArgs.Empty));
            var red = _dal.DobaviSredstvoPoID(id);
            Assert.Equal("Laptop Dell", red["Naziv"]);
            Assert.Equal(25m, Convert.ToDecimal(red["StopaAmortizacije"]));
            Assert.Equal(2400m, Convert.ToDecimal(red["NabavnaVrijednost"]));
            int drugo = Os.NovoSredstvo(1000m, 12m);   // a stored rate of 12 % with a life of 5 years
            var ucitano = new OsnovnoSredstvoForm(drugo);
            // Both stored values must show as they are. A life recomputed from 12 % would be about
            // 8.33 years, not 5.
            Assert.Equal((12m, 5m), (Os.Polje<NumericUpDown>(ucitano, "numStopa").Value, Os.Polje<NumericUpDown>(ucitano, "numVijek").Value));

            var lista = new OsnovnaSredstvaListaForm();
            lista.Show();
            // The search text narrows the list to this one inventory number.
            Os.Polje<TextBox>(lista, "_txtSearch").Text = inv;
            string naziv = _dal.DobaviGrupe().Select("Sifra='022'")[0]["Naziv"].ToString();
            var grupe = Os.Polje<ComboBox>(lista, "_cmbGrupa");   // another group lists none of 022's assets
            // The last group whose name differs from 022's, so the list must come back empty.
            grupe.SelectedItem = grupe.Items.Cast<object>().Last(g => g.ToString() != naziv);
            Os.Pozovi(lista, "UcitajPodatke");
            Assert.Equal(0, Os.Polje<DataGridView>(lista, "_grid").Rows.Count);
            grupe.SelectedItem = grupe.Items.Cast<object>().First(g => g.ToString() == naziv);
            Os.Pozovi(lista, "UcitajPodatke");
            Os.Odaberi(Os.Polje<DataGridView>(lista, "_grid"), "ID", id);
            // ObrisiSredstvo deletes the selected row once its confirmation is answered.
            Os.Odgovori(() => Os.Pozovi(lista, "ObrisiSredstvo"));
            lista.Close();
            Assert.Null(_dal.DobaviSredstvoPoID(id));
        }

        [Fact]
        public void A_supplier_code_fills_the_supplier_and_its_konto()
        {
            // A supplier code from 800000 to 899999, taken from the hash of a unique string.
            string sifra = (800000 + Math.Abs(Os.Jedinstveno("").GetHashCode()) % 100000).ToString();
            DatabaseManager.Instance.IzvrsiNaredbu("INSERT INTO Komitenti (TIP, SIFRA, NAZ1, NAZ3, KONTO, PROTUKONTO) VALUES ('K', @s, N'Dobavljač d.o.o.', '4200000000001', '2110', '4320')",
                new System.Data.SqlClient.SqlParameter("@s", int.Parse(sifra)));
            var f = new OsnovnoSredstvoForm(0);
            // PovuciPoSifri takes the code as text. The supplier konto field then receives
            // PROTUKONTO 4320, not KONTO 2110.
            Os.Pozovi(f, "PovuciPoSifri", sifra);
            Assert.Equal("Dobavljač d.o.o.", Os.Polje<TextBox>(f, "txtDobavljacNaziv").Text);
            Assert.Equal("4320", Os.Polje<TextBox>(f, "_txtKontoDobTab5").Text);
        }

        [Fact]
        public void A_group_keeps_its_rate_and_life_and_takes_its_categories()
        {
            var f = new GrupeForm();
            f.Show();
            string sifra = Os.Jedinstveno("G");
            Os.Polje<TextBox>(f, "txtSifra").Text = sifra;
            Os.Polje<TextBox>(f, "txtNaziv").Text = "Vozila test";
            Os.Polje<NumericUpDown>(f, "numStopa").Value = 15.5m;
            // Typing the rate 15.5 sets the life to 6 before any save.
            Assert.Equal(6m, Os.Polje<NumericUpDown>(f, "numVijek").Value);
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));

            Os.Odaberi(Os.Polje<DataGridView>(f, "_gridGrupe"), "Sifra", sifra);
            // UrediGrupu loads the saved group; saving it unchanged must keep 15.5 and 6.
            Os.Pozovi(f, "UrediGrupu");
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            var g = _dal.DobaviGrupe().Select($"Sifra='{sifra}'")[0];
            Assert.Equal(15.5m, Convert.ToDecimal(g["DefaultStopa"]));
            Assert.Equal(6, Convert.ToInt32(g["DefaultVijek"]));

            int gid = Convert.ToInt32(g["ID"]);
            Os.Odaberi(Os.Polje<DataGridView>(f, "_gridGrupe"), "Sifra", sifra);
            // NovaKategorija opens a dialog for the selected group; its first text box takes the
            // name, and Spremi saves it.
            Os.Odgovori(() => Os.Pozovi(f, "NovaKategorija"), drugaForma: d =>
            {
                Os.Sve(d).OfType<TextBox>().First().Text = "Kombi";
                Os.Klikni(d, "Spremi");
            });
            Assert.Equal("Kombi", _dal.DobaviKategorije(gid).Rows[0]["Naziv"]);

            Os.Odaberi(Os.Polje<DataGridView>(f, "_gridGrupe"), "Sifra", sifra);
            // Deleting the group also removes its categories.
            Os.Odgovori(() => Os.Pozovi(f, "BrisiGrupu"));
            f.Close();
            Assert.Empty(_dal.DobaviGrupe().Select($"Sifra='{sifra}'"));
            Assert.Equal(0, _dal.DobaviKategorije(gid).Rows.Count);
        }

        [Fact]
        public void A_location_is_added_changed_and_deleted()
        {
            var f = new LokacijeForm();
            f.Show();
            string naziv = Os.Jedinstveno("Magacin ");
            Os.Polje<TextBox>(f, "_txtNaziv").Text = naziv;
            Os.Polje<TextBox>(f, "_txtAdresa").Text = "Titova 1";
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            int id = Convert.ToInt32(Red("SELECT ID FROM OS_Lokacije WHERE Naziv=@p0", naziv)["ID"]);
            string sljedeci = Os.Jedinstveno("Magacin ");   // the next one, typed right after the save
            Os.Polje<TextBox>(f, "_txtNaziv").Text = sljedeci;
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            // The first location keeps its name: after a save the form starts a new entry, so the
            // second save adds a row.
            Assert.Equal(naziv, Red("SELECT Naziv FROM OS_Lokacije WHERE ID=@p0", id)["Naziv"]);
            Assert.NotNull(Red("SELECT ID FROM OS_Lokacije WHERE Naziv=@p0", sljedeci));

            // Selecting the row loads it for editing, so the next save updates the row instead of
            // adding one.
            Os.Odaberi(Os.Polje<DataGridView>(f, "_grid"), "ID", id);
            Os.Polje<TextBox>(f, "_txtAdresa").Text = "Titova 2";
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            Assert.Equal("Titova 2", Red("SELECT Adresa FROM OS_Lokacije WHERE ID=@p0", id)["Adresa"]);

            Os.Odaberi(Os.Polje<DataGridView>(f, "_grid"), "ID", id);
            Os.Odgovori(() => Os.Pozovi(f, "BtnObrisi_Click", null, EventArgs.Empty));
            f.Close();
            Assert.Null(Red("SELECT ID FROM OS_Lokacije WHERE ID=@p0", id));
        }

        [Fact]
        public void A_responsible_person_is_added_changed_and_deleted()
        {
            var f = new OdgovornaLicaForm();
            f.Show();
            string ime = Os.Jedinstveno("Amra H. ");
            Os.Polje<TextBox>(f, "_txtIme").Text = ime;
            Os.Polje<TextBox>(f, "_txtOdjel").Text = "Računovodstvo";
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            int id = Convert.ToInt32(Red("SELECT ID FROM OS_OdgovornaLica WHERE ImePrezime=@p0", ime)["ID"]);

            // Selecting the person's row makes the next save an update.
            Os.Odaberi(Os.Polje<DataGridView>(f, "_grid"), "ID", id);
            Os.Polje<TextBox>(f, "_txtOdjel").Text = "Uprava";
            Os.Odgovori(() => Os.Pozovi(f, "BtnSpremi_Click", null, EventArgs.Empty));
            Assert.Equal("Uprava", Red("SELECT Odjel FROM OS_OdgovornaLica WHERE ID=@p0", id)["Odjel"]);

            Os.Odaberi(Os.Polje<DataGridView>(f, "_grid"), "ID", id);
            Os.Odgovori(() => Os.Pozovi(f, "BtnObrisi_Click", null, EventArgs.Empty));
            f.Close();
            Assert.Null(Red("SELECT ID FROM OS_OdgovornaLica WHERE ID=@p0", id));
        }

        [Fact]
        public void Company_data_come_from_Podesenja_and_the_inventory_prefix_is_saved()
        {
            // FIRMA1 from Podesenja must be non-empty and shown in a text box of the form.
            string firma = Red("SELECT TOP 1 RTRIM(FIRMA1) AS F FROM Podesenja")["F"].ToString();
            Assert.NotEqual("", firma);
            var f = new PodaciKompanijeForm();
            Assert.Contains(Os.Sve(f).OfType<TextBox>(), t => t.Text == firma);

            var db = DatabaseManager.Instance;
            string stari = db.DobaviPodešavanje("PrefixInv");
            // The stored prefix is put back in finally, even when an assertion fails.
            try
            {
                // The prefix field is found as the editable text box holding the current PrefixInv
                // value.
                Os.Sve(f).OfType<TextBox>().First(t => !t.ReadOnly && t.Text == stari).Text = "PK-";
                Os.Odgovori(() => Os.Klikni(f, "Spremi"));
                // After saving, newly generated inventory numbers start with the new prefix.
                Assert.StartsWith("PK-", _dal.GenerisiInvBroj());
            }
            finally { db.SačuvajPodešavanje("PrefixInv", stari); }
        }

        [Fact]
        public void An_import_script_made_by_the_import_form_brings_its_assets_in()
        {
            var f = new ImportOSForm();
            f.Show();
            // ParseDecimal reads a comma as the decimal sign and a dot as the thousands separator.
            // Its result is compared as a double.
            Assert.Equal(12.5, (double)Os.Pozovi(f, "ParseDecimal", "12,5"));
            Assert.Equal(1234.56, (double)Os.Pozovi(f, "ParseDecimal", "1.234,56"));

            string inv = Os.Jedinstveno("9");
            // A row goes straight into the form's _redovi list, without a file being read.
            Os.Polje<System.Collections.Generic.List<OSImportRed>>(f, "_redovi").Add(new OSImportRed
            {
                InvBroj = inv, Naziv = "Uvezeni viljuškar", Stopa = 10m, DatumNab = new DateTime(2024, 3, 1),
                NabavnaVr = 15000m, IspravkaVr = 3000m, Lokacija = "Skladište"
            });
            string skripta = Path.Combine(Path.GetTempPath(), "reimport_" + inv + ".sql");
            // GenerirajSQL asks for a file name; Odgovori types skripta into the dialog and
            // confirms.
            Os.Odgovori(() => Os.Pozovi(f, "GenerirajSQL"), skripta);
            Assert.True(File.Exists(skripta));

            // BtnSQL_Click opens the same script through a file dialog and runs it. Its messages
            // are collected for the "Uvezeno" check.
            var poruke = Os.Odgovori(() => Os.Pozovi(f, "BtnSQL_Click", null, EventArgs.Empty), skripta);
            f.Close();
            File.Delete(skripta);
            Assert.Contains(poruke, p => p.Contains("Uvezeno"));
            var red = Red("SELECT NabavnaVrijednost, IspravkaVrijednosti, KorisnikUnosa FROM OsnovnaSredstva WHERE InvBroj=@p0", inv);
            Assert.Equal(15000m, Convert.ToDecimal(red["NabavnaVrijednost"]));
            Assert.Equal(3000m, Convert.ToDecimal(red["IspravkaVrijednosti"]));
            // Imported rows carry IMPORT as KorisnikUnosa.
            Assert.Equal("IMPORT", red["KorisnikUnosa"]);
        }
    }
}
