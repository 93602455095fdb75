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
            string dok = "KIF-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string kupci = Gk.NoviKonto("2110", "Kupci", "K"), prihod = Gk.NoviKonto("6110", "Prihod od prodaje"), pdv = Gk.NoviKonto("4710", "Obaveze za PDV");
            int kupac = Gk.NoviKomitent("K", "Kupac KIF", kupci);
            Gk.Nalog(d, "IZF", (kupci, "K", kupac, 117m, 0m, dok), (prihod, "-", 0, 0m, 100m, dok), (pdv, "-", 0, 0m, 17m, dok));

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
                }
                var linije = File.ReadAllLines(put);
                Assert.Equal("1;401234567890;" + d.ToString("yyMM"), linije[0]);
                var moji = linije.Where(l => l.Contains(";" + dok + ";")).ToList();
                Assert.Contains(moji, l => l.EndsWith(";" + 100m.ToString("0.00") + ";" + 17m.ToString("0.00")) && l.Contains(";OP;"));
                Assert.Contains(moji, l => l.Contains(";Kupac KIF;") && l.EndsWith(";" + 0m.ToString("0.00") + ";" + 0m.ToString("0.00")));
                decimal osnovica = linije.Skip(1).Take(linije.Length - 2).Sum(l => decimal.Parse(l.Split(';')[8]));
                Assert.Equal("3;" + osnovica.ToString("0.00") + ";" + (linije.Skip(1).Take(linije.Length - 2).Sum(l => decimal.Parse(l.Split(';')[9]))).ToString("0.00"), linije.Last());
            }
            finally { File.Delete(put); }
        }
    }
}
