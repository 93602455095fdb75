/*
 * Loads bank statements in MT940, delimited CSV and tab-separated formats into FrmPlatniPromet
 * through its private UcitajIzvod. The tests check the rows it builds in _stavke: direction,
 * amount, text and the open item matched to them. One test carries a receipt through "Prenesi u
 * GRID" into a posted nalog and checks that both the invoice and the payment are closed. The last
 * test drives FrmUvozIzvoda's format detection and parsing by reflection. A six-character tag per
 * instance goes into file names and document numbers, so matching can only find this test's
 * invoice.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Platni promet › Platni promet (MT940/CSV): statement → open items → GRID nalog; the bank statement import of FrmUvozIzvoda.</summary>
    [Collection("GlavnaKnjiga")]
    public class PlatniPrometTests
    {
        private readonly DateTime _datum;
        private readonly string _banka, _oznaka = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();

        public PlatniPrometTests(GkOkolina o)
        {
            // 1 July of the working year; invoices are dated 5 and 20 days earlier.
            _datum = new DateTime(o.Godina, 7, 1);
            _banka = Gk.NoviKonto("2000", "Žiro račun");
        }

        private DataTable Ucitaj(FrmPlatniPromet f, string ekstenzija, params string[] redovi)
        {
            string put = Path.Combine(Path.GetTempPath(), "izvod_" + _oznaka + ekstenzija);
            // The file is written in code page 1250, read by the form, and deleted even when
            // reading throws.
            File.WriteAllLines(put, redovi, Encoding.GetEncoding(1250));
            try { Gk.Pozovi(f, "UcitajIzvod", put); }
            finally { File.Delete(put); }
            return (DataTable)Gk.Polje(f, "_stavke");
        }

        [Fact]
        public void A_MT940_receipt_is_matched_to_its_invoice_and_the_GRID_posting_closes_it()
        {
            string kupci = Gk.NoviKonto("2110", "Kupci", "K");
            int kupac = Gk.NoviKomitent("K", "Kupac PP", kupci);
            int racun = Gk.Nalog(_datum.AddDays(-20), "IZF", (kupci, "K", kupac, 100m, 0m, "PP-" + _oznaka), (Gk.NoviKonto("6110", "Prihod"), "-", 0, 0m, 100m, "PP-" + _oznaka));
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmPlatniPromet()))
            {
                // The :61: line holds a credit of 100,00 on the test date. The :86: text is
                // followed by a line with the invoice's document number, which the matching finds.
                var t = Ucitaj(f, ".sta", ":20:STMT", ":25:1540000000000002", ":28C:7/1",
                    ":61:" + _datum.ToString("yyMMdd") + "C100,00NTRFNONREF", ":86:Uplata po racunu", "PP-" + _oznaka, ":62F:C" + _datum.ToString("yyMMdd") + "KM100,00");
                var red = t.Rows.Cast<DataRow>().Single();
                Assert.True((bool)red["IsSpareno"]);
                Assert.Equal(racun, (int)red["BrGk"]);
                // Ostatak is the open amount of the matched invoice, 100 before the payment.
                Assert.Equal(100m, red["Ostatak"]);

                var banke = (ComboBox)Gk.Polje(f, "cmbKontoBanke");
                // Items read "konto - opis". The test konto uses the 2000 prefix, so it must be
                // offered here.
                Assert.Contains(banke.Items.Cast<object>(), i => i.ToString().StartsWith(_banka + " - "));   // the chart's bank accounts are 20xx
                banke.Text = _banka;
                Gk.Klikni(f, "Prenesi u GRID");
                // "Prenesi u GRID" opens a new GRID form; the last one opened is the one just
                // filled.
                var grid = Application.OpenForms.OfType<FrmKnjizenjeNalogaGrid>().Last();
                Gk.Klikni(grid, "Snimi nacrt");
                Gk.Klikni(grid, "Knjiži");
                int br = (int)Gk.Polje(grid, "_brNal");
                grid.Dispose();
                var st = Gk.Upit("SELECT LTRIM(RTRIM(konto)) k,duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@p0 ORDER BY rbr", br);
                // The receipt credits the customer for 100 and debits the bank for 100.
                Assert.Equal(kupci, st.Rows[0]["k"]); Assert.Equal(100m, Convert.ToDecimal(st.Rows[0]["potrazuje"]));
                Assert.Equal(_banka, st.Rows[1]["k"]); Assert.Equal(100m, Convert.ToDecimal(st.Rows[1]["duguje"]));
                var faktura = Gk.Upit("SELECT Uplaceno,Placeno FROM dbo.GlavnaKnjiga WHERE brnal=@p0 AND rbr=1", racun).Rows[0];
                Assert.Equal(100m, Convert.ToDecimal(faktura["Uplaceno"]));
                // The full payment of 100 closes the invoice's customer row, so Uplaceno = 100 and
                // Placeno = 1.
                Assert.Equal(1, Convert.ToInt32(faktura["Placeno"]));
                Assert.Equal(1, Convert.ToInt32(Gk.Vrijednost("SELECT Placeno FROM dbo.GlavnaKnjiga WHERE brnal=@p0 AND rbr=1", br)));   // the payment's own row is closed too
            }
        }

        [Fact]
        public void A_CSV_payment_marked_D_in_its_direction_column_is_matched_to_a_supplier_invoice()
        {
            string dobavljaci = Gk.NoviKonto("4320", "Dobavljači", "K");
            // The supplier is given the same konto and protukonto.
            int dobavljac = Gk.NoviKomitent("K", "Dobavljač PP", dobavljaci, dobavljaci);
            int racun = Gk.Nalog(_datum.AddDays(-5), "ULF", (Gk.NoviKonto("5120", "Trošak"), "-", 0, 40m, 0m, "PD-" + _oznaka), (dobavljaci, "K", dobavljac, 0m, 40m, "PD-" + _oznaka));
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmPlatniPromet()))
            {
                // A semicolon-separated file whose direction column holds "D". It is read as an
                // outgoing payment "I" and matched by the document number in its text.
                var red = Ucitaj(f, ".csv", "Datum;Opis;Referenca;Iznos;Smjer", _datum.ToString("dd.MM.yyyy") + ";Placanje racuna PD-" + _oznaka + ";;40,00;D").Rows.Cast<DataRow>().Single();
                Assert.Equal("I", red["Smjer"]);
                Assert.True((bool)red["IsSpareno"]);
                Assert.Equal(racun, (int)red["BrGk"]);
                // A supplier invoice is open on the credit side, so its remainder shows as −40.
                Assert.Equal(-40m, red["Ostatak"]);
            }
        }

        [Fact]
        public void A_comma_separated_CSV_keeps_the_decimal_point_of_its_amounts()
        {
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmPlatniPromet()))
            {
                // With commas separating fields, "1234.50" must keep its point as the decimal
                // separator, and direction "C" becomes "U".
                var red = Ucitaj(f, ".csv", "Datum,Opis,Referenca,Iznos,Smjer", _datum.ToString("dd.MM.yyyy") + ",Uplata " + _oznaka + ",,1234.50,C").Rows.Cast<DataRow>().Single();
                Assert.Equal("U", red["Smjer"]);
                Assert.Equal(1234.50m, red["IzvodIznos"]);
            }
        }

        [Fact]
        public void A_Helvetia_tab_export_is_read_with_its_sign_column()
        {
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmPlatniPromet()))
            {
                string zaglavlje = string.Join("\t", "C/D", "Datum", "Referenca", "Korisnik", "Racun", "IBAN", "Tip", "D/K", "Detalji", "Svrha", "Valuta", "Iznos");
                // Tab-separated row with "-" in the first column and "D" in D/K. The amount uses a
                // decimal comma, and the Svrha column becomes the row's text.
                string isplata = string.Join("\t", "-", _datum.ToString("dd.MM.yyyy"), "R-" + _oznaka, "Firma", "161", "BA39", "NAL", "D", "", "Zakup " + _oznaka, "BAM", "55,50");
                var red = Ucitaj(f, ".csv", zaglavlje, isplata).Rows.Cast<DataRow>().Single();
                Assert.Equal("I", red["Smjer"]);
                Assert.Equal(55.50m, red["IzvodIznos"]);
                Assert.Equal("Zakup " + _oznaka, red["IzvodOpis"]);
            }
        }

        [Fact]
        public void Uvoz_izvoda_reads_a_slashed_date_day_first()
        {
            string put = Path.Combine(Path.GetTempPath(), "izvod_" + _oznaka + ".csv");
            // A date written as 05/03/year, read day first, must become 5 March.
            File.WriteAllLines(put, new[] { "Datum;Opis;Iznos;Referenca", "05/03/" + _datum.Year + ";Uplata " + _oznaka + ";100,00;R-1" }, Encoding.GetEncoding(1250));
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmUvozIzvoda()))
            {
                try
                {
                    ((TextBox)Gk.Polje(f, "txtFajl")).Text = put;
                    // _detektovanFormat is filled with DetektujFormat's result for this file, so
                    // Parsiraj runs with the detected format.
                    typeof(FrmUvozIzvoda).GetField("_detektovanFormat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, Gk.Pozovi(f, "DetektujFormat", put));
                    Gk.Pozovi(f, "Parsiraj");
                }
                finally { File.Delete(put); }
                Assert.Equal(new DateTime(_datum.Year, 3, 5), ((System.Collections.Generic.List<IzvodStavka>)Gk.Polje(f, "_stavke")).Single().Datum);
            }
        }
    }
}
