/*
 * Drives the GRID nalog form, the older FrmKnjizenjeNaloga and the journal list through their
 * controls. It uses Gk for clicks, reflection and database checks, and Dijalozi to confirm
 * prompts. xUnit builds a new instance for each test, so each test gets its own customer konto,
 * revenue konto and customer. The Nalog helper opens a GRID and types two rows with debit and
 * credit amounts set by the test. The tests then draft, post, reverse or list nalozi and check the
 * rows written to dbo.OpisNaloga and dbo.GlavnaKnjiga.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Forms;
using Xunit;

namespace Moduli.Tests.GlavnaKnjiga
{
    /// <summary>Unos › Novi knjižni nalog (GRID), storno, Unos › Knjižni nalozi, and the older nalog form FrmKnjizenjeNaloga.</summary>
    [Collection("GlavnaKnjiga")]
    public class NalogTests
    {
        private readonly DateTime _datum;
        private readonly string _kupci, _prihod;
        private readonly int _kupac;

        public NalogTests(GkOkolina o)
        {
            // 10 March of the working year keeps every nalog inside that year.
            _datum = new DateTime(o.Godina, 3, 10);
            _kupci = Gk.NoviKonto("2110", "Kupci u zemlji", "K");
            _prihod = Gk.NoviKonto("6110", "Prihod od prodaje");
            _kupac = Gk.NoviKomitent("K", "Kupac GRID", _kupci);
        }

        // the GRID as the menu opens it, with two rows typed in; Valuta is left empty
        private FrmKnjizenjeNalogaGrid Nalog(decimal duguje, decimal potrazuje)
        {
            var f = Gk.Otvori(new FrmKnjizenjeNalogaGrid());
            ((DateTimePicker)Gk.Polje(f, "dtpDatum")).Value = _datum;
            ((TextBox)Gk.Polje(f, "txtOpis")).Text = "Test GRID";
            var g = (DataGridView)Gk.Polje(f, "grid");
            // Any edit started by opening the form is committed before rows are added.
            g.EndEdit();
            foreach (var s in new[] { (_kupci, "K", _kupac, duguje, 0m), (_prihod, "-", 0, 0m, potrazuje) })
            {
                // Rows.Add returns the new row's index, which is used to fetch the row.
                var r = g.Rows[g.Rows.Add()];
                r.Cells["Konto"].Value = s.Item1; r.Cells["Tip"].Value = s.Item2; r.Cells["Analitika"].Value = s.Item3.ToString();
                r.Cells["Duguje"].Value = s.Item4; r.Cells["Potrazuje"].Value = s.Item5;
                // An empty Valuta is what the first test checks: posting fills in the nalog date.
                r.Cells["DatumDok"].Value = _datum.ToString("dd.MM.yyyy"); r.Cells["BrojDok"].Value = "GRID-1"; r.Cells["Valuta"].Value = "";
            }
            return f;
        }

        [Fact]
        public void A_balanced_two_line_nalog_is_posted_and_an_unbalanced_one_stays_a_draft()
        {
            using (new Dijalozi())
            {
                int knjizen, nacrt;
                using (var f = Nalog(100m, 100m))
                {
                    // Saving as a draft comes first; posting follows, and _brNal then holds the
                    // nalog's number.
                    Gk.Klikni(f, "Snimi nacrt"); Gk.Klikni(f, "Knjiži"); knjizen = (int)Gk.Polje(f, "_brNal");
                    Gk.Klikni(f, "Novi");   // the next nalog's header is open again
                    // After Novi the header fields are editable again.
                    Assert.False(((TextBox)Gk.Polje(f, "txtOpis")).ReadOnly); Assert.True(((ComboBox)Gk.Polje(f, "cmbTip")).Enabled);
                }
                Assert.Equal("K", Gk.Vrijednost("SELECT STATUS FROM dbo.OpisNaloga WHERE BRNAL=@p0", knjizen).ToString().Trim());
                var st = Gk.Upit("SELECT duguje,potrazuje,valuta FROM dbo.GlavnaKnjiga WHERE brnal=@p0 ORDER BY rbr", knjizen);
                // Each row flattened to debit, credit: 100/0 on the customer and 0/100 on revenue.
                Assert.Equal(new[] { 100m, 0m, 0m, 100m }, st.Rows.Cast<DataRow>().SelectMany(r => new[] { Convert.ToDecimal(r[0]), Convert.ToDecimal(r[1]) }));
                Assert.All(st.Rows.Cast<DataRow>(), r => Assert.Equal(_datum, Convert.ToDateTime(r["valuta"])));   // empty due date = date of the nalog

                // 100 against 90 does not balance, so Knjiži is disabled and Klikni returns false.
                using (var f = Nalog(100m, 90m)) { Gk.Klikni(f, "Snimi nacrt"); Assert.False(Gk.Klikni(f, "Knjiži")); nacrt = (int)Gk.Polje(f, "_brNal"); }
                // STATUS 'N' marks the draft, against 'K' for posted.
                Assert.Equal("N", Gk.Vrijednost("SELECT STATUS FROM dbo.OpisNaloga WHERE BRNAL=@p0", nacrt).ToString().Trim());
            }
        }

        [Fact]
        public void Storno_of_a_posted_nalog_swaps_its_sides_in_a_new_nalog_and_links_both()
        {
            using (new Dijalozi())
            using (var f = Nalog(250m, 250m))
            {
                Gk.Klikni(f, "Snimi nacrt");
                Gk.Klikni(f, "Knjiži");
                int br = (int)Gk.Polje(f, "_brNal");
                Gk.Klikni(f, "Storno");
                int storno = Convert.ToInt32(Gk.Vrijednost("SELECT STORNOVEZA FROM dbo.OpisNaloga WHERE BRNAL=@p0", br));
                // STORNOVEZA points each way: the original to the reversal and the reversal back
                // to the original.
                Assert.Equal(br, Convert.ToInt32(Gk.Vrijednost("SELECT STORNOVEZA FROM dbo.OpisNaloga WHERE BRNAL=@p0", storno)));
                var st = Gk.Upit("SELECT duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@p0 ORDER BY rbr", storno);
                // 250/0 and 0/250 come back as 0/250 and 250/0.
                Assert.Equal(new[] { 0m, 250m, 250m, 0m }, st.Rows.Cast<DataRow>().SelectMany(r => new[] { Convert.ToDecimal(r[0]), Convert.ToDecimal(r[1]) }));
                // The original nalog's status changes to 'S'.
                Assert.Equal("S", Gk.Vrijednost("SELECT STATUS FROM dbo.OpisNaloga WHERE BRNAL=@p0", br).ToString().Trim());
                Assert.False(Gk.Klikni(f, "Storno"));   // a reversed nalog is not reversed a second time
            }
        }

        [Fact]
        public void A_nalog_written_without_a_status_by_another_module_opens_as_posted_and_locked()
        {
            // Opening and disposing one GRID form adds the STATUS column, so the row written next
            // starts without a status value.
            Gk.Otvori(new FrmKnjizenjeNalogaGrid()).Dispose();   // its first opening adds the STATUS column
            int br = Gk.Nalog(_datum, "ORD", (_kupci, "K", _kupac, 30m, 0m, "ST-1"), (_prihod, "-", 0, 0m, 30m, "ST-1"));
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmKnjizenjeNaloga(br)))
            {
                // A nalog with no status is shown as posted ('K'), and its entry fields are
                // disabled.
                Assert.Equal("K", Gk.Polje(f, "_status"));
                Assert.False(((TextBox)Gk.Polje(f, "txtKonto")).Enabled);
            }
        }

        [Fact]
        public void The_journal_list_shows_a_nalog_with_the_sums_of_its_rows()
        {
            int br = Gk.Nalog(_datum, "MEM", (_kupci, "K", _kupac, 75m, 0m, "L-1"), (_prihod, "-", 0, 0m, 75m, "L-1"));
            using (new Dijalozi())
            using (var f = Gk.Otvori(new FrmPregledKnjizenja()))
            {
                ((TextBox)Gk.Polje(f, "txtTekst")).Text = br.ToString();
                // The list is filtered by the nalog number typed into the text box.
                Gk.Klikni(f, "Prikaži");
                var red = ((DataTable)Gk.Polje(f, "_podaci")).Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["Br.nal."]) == br);
                // Duguje and Potrazuje are the sums of the nalog's rows, and Razlika is their
                // difference.
                Assert.Equal(75m, red["Duguje"]); Assert.Equal(75m, red["Potrazuje"]); Assert.Equal(0m, red["Razlika"]);
            }
        }
    }
}
