/*
 * Books, on a day of its own, a KIF invoice with VAT, a KIF invoice without VAT and a KUF invoice.
 * It shows the KIF in the KUF/KIF form and feeds the listed rows to the e-PDV export. It then
 * switches the form to the other book to check the KUF row, and afterwards reads the export file
 * back. The file is expected to hold a header line, one line per document and a totals line whose
 * sums are recomputed from the data lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Izvještaji › KUF / KIF — e-PDV: the KIF of a day and its export file.</summary>
    [Collection("GlavnaKnjiga")]
    public class KufKifTests
    {
        private readonly GkOkolina _o;
        public KufKifTests(GkOkolina o) { _o = o; }

        [Fact]
        public void The_KIF_export_has_a_header_a_line_per_document_and_partner_and_the_totals()
        {
            DateTime d = new DateTime(_o.Godina, 11, 27);   // a day no other test posts on
            // A random six-hex suffix keeps document numbers distinct from earlier runs, so the
            // Single lookups find only this run's lines. bezPdv names the VAT-free invoice and kuf
            // the purchase invoice.
            string dok = "KIF-" + Guid.NewGuid().ToString("N").Substring(0, 6), bezPdv = dok + "-0", kuf = dok.Replace("KIF", "KUF");
            string kupci = Gk.NoviKonto("2110", "Kupci", "K"), prihod = Gk.NoviKonto("6110", "Prihod od prodaje"), pdv = Gk.NoviKonto("4700", "Obaveze za PDV");
            int kupac = Gk.NoviKomitent("K", "Kupac KIF", kupci), dobavljac = Gk.NoviKomitent("K", "Dobavljač KUF", kupci);
            // Gives the customer a VAT number and the PDV flag, which decides the OP code on the
            // VAT invoice and the NEO code on the VAT-free one.
            Gk.Izvrsi("UPDATE dbo.Komitenti SET PDVBROJ='4200000000018',PDV=1 WHERE TIP='K' AND SIFRA=@p0", kupac);   // a domestic VAT payer
            Gk.Nalog(d, "IZF", (kupci, "K", kupac, 117m, 0m, dok), (prihod, "-", 0, 0m, 100m, dok), (pdv, "-", 0, 0m, 17m, dok));
            Gk.Nalog(d, "IZF", (kupci, "K", kupac, 40m, 0m, bezPdv), (prihod, "-", 0, 0m, 40m, bezPdv));
            Gk.Nalog(d, "ULF", (Gk.NoviKonto("5120", "Trošak"), "-", 0, 100m, 0m, kuf), (Gk.NoviKonto("2700", "PDV u ulaznim fakturama"), "-", 0, 17m, 0m, kuf), (kupci, "K", dobavljac, 0m, 117m, kuf));

            string put = Path.GetTempFileName();
            try
            {
                using (new Dijalozi())
                using (var f = Gk.Otvori(new FrmKufKifEpDv(new KufKifService())))
                {
                    ((ComboBox)Gk.Polje(f, "cmbKnjiga")).SelectedIndex = 1;
                    ((DateTimePicker)Gk.Polje(f, "dtOd")).Value = d;
                    ((DateTimePicker)Gk.Polje(f, "dtDo")).Value = d;
                    Gk.Klikni(f, "Prikaži");
                    new EPdvExportService().Export(put, (List<KufKifRow>)Gk.Polje(f, "_redovi"), "401234567890");   // what "e-PDV izvoz" writes
                    ((ComboBox)Gk.Polje(f, "cmbKnjiga")).SelectedIndex = 0;
                    // No second Prikaži follows the index change, so _redovi must be reloaded by
                    // the change itself, now with the KUF rows.
                    var ulazna = ((List<KufKifRow>)Gk.Polje(f, "_redovi")).Single(r => r.BrojDokumenta == kuf);
                    Assert.Equal(new object[] { "Dobavljač KUF", 100m, 17m }, new object[] { ulazna.Partner, ulazna.Osnovica, ulazna.PDV });
                }
                var linije = File.ReadAllLines(put);
                // The header is 1, the tax number and the period as two-digit year then two-digit
                // month.
                Assert.Equal("1;401234567890;" + d.ToString("yyMM"), linije[0]);
                var moj = linije.Single(l => l.Contains(";" + dok + ";"));   // the partner and the amounts on the document's one line
                Assert.Contains(";OP;", moj); Assert.Contains(";Kupac KIF;", moj); Assert.EndsWith(";" + 100m.ToString("0.00") + ";" + 17m.ToString("0.00"), moj);
                Assert.Contains(";NEO;", linije.Single(l => l.Contains(";" + bezPdv + ";")));   // no VAT to a domestic VAT payer is no export
                // The data lines are all lines except the first and the last. Fields 8 and 9 of
                // each are summed as base and VAT, and the trailer must be 3 followed by both sums
                // with two decimals; with only this test's documents on the day that is 140.00 and
                // 17.00.
                decimal osnovica = linije.Skip(1).Take(linije.Length - 2).Sum(l => decimal.Parse(l.Split(';')[8]));
                Assert.Equal("3;" + osnovica.ToString("0.00") + ";" + (linije.Skip(1).Take(linije.Length - 2).Sum(l => decimal.Parse(l.Split(';')[9]))).ToString("0.00"), linije.Last());
            }
            finally { File.Delete(put); }
        }
    }
}
