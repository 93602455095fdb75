/*
 * Builds the printable FlowDocument content for a price calculation document and for customer or
 * supplier returns. It reads the current document from _dok, its items from _dok.Stavke and the
 * partner from cmbKomitent. DodajZaglavljeKalkulacije adds the object and partner header, the
 * title and the date lines. DodajKalkulaciju appends the two-rows-per-item table and a totals row,
 * then calls DodajPdvSpecifikaciju for a breakdown by PDV rate. DodajPovratKupcaIliDobavljaca
 * instead builds a reduced table through the generic KreirajTabelu and ends with a one-line total
 * from DodajUkupno. Every method only appends blocks, so the document's layout follows the order
 * in which they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        private void DodajZaglavljeKalkulacije(FlowDocument doc)
        {
            // Printed when cmbKomitent has no Komitent selected. Otherwise Tip and Sifra are
            // joined without a space, followed by two spaces and Naziv.
            string komitent = "-";

            if (cmbKomitent.SelectedItem is Komitent k)
                komitent = $"{k.Tip}{k.Sifra}  {k.Naziv}";

            Table tabela = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Two equal star columns split the width in half: the object and document number go on
            // the left, the partner on the right.
            tabela.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            tabela.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            TableRowGroup group = new();
            tabela.RowGroups.Add(group);

            TableRow row = new();
            group.Rows.Add(row);

            // LIJEVA KOLONA
            Section lijeva = new()
            {
                Margin = new Thickness(0)
            };

            lijeva.Blocks.Add(new Paragraph(
                new Run($"Objekat: {_dok.TipObj}{_dok.SifObj} - {_nazivObjekta}"))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2),
                FontSize = 9
            });

            lijeva.Blocks.Add(new Paragraph(
                new Run("Dokument: " + BrojDokumenta()))
            {
                Margin = new Thickness(0),
                FontSize = 8.5
            });

            // DESNA KOLONA
            Section desna = new()
            {
                Margin = new Thickness(0)
            };

            desna.Blocks.Add(new Paragraph(
                new Run("Komitent:"))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2),
                FontSize = 8.5
            });

            desna.Blocks.Add(new Paragraph(
                new Run(komitent))
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0),
                FontSize = 9
            });

            // Each cell is padded 10 on its inner side only, leaving a 20-unit gutter between the
            // halves while the outer edges stay flush.
            row.Cells.Add(new TableCell(lijeva)
            {
                Padding = new Thickness(0, 0, 10, 0)
            });

            row.Cells.Add(new TableCell(desna)
            {
                Padding = new Thickness(10, 0, 0, 0)
            });

            doc.Blocks.Add(tabela);


            // Only TipDok 21 gets the shortened title; every other document type prints the plain
            // one.
            string naslovDokumenta =
                _dok.TipDok == 21
                    ? "Pri. kalkulacija cijene"
                    : "Kalkulacija cijene";

            // Only TipObj "M" selects form KCM; any other object type, including null, prints KCV.
            string obrazac =
                _dok.TipObj == "M"
                    ? "Obrazac KCM"
                    : "Obrazac KCV";

            // NASLOV + OBRAZAC JEDNOM LINIJOM
            Paragraph naslov = new()
            {
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 6)
            };

            // Title and form label are two runs of one centred paragraph, so they print on a
            // single line, separated by the trailing spaces.
            naslov.Inlines.Add(new Run(
                naslovDokumenta + " broj: " + BrojDokumenta() + "     ")
            {
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic
            });

            naslov.Inlines.Add(new Run(obrazac)
            {
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic
            });

            doc.Blocks.Add(naslov);

            doc.Blocks.Add(Meta($"Datum: {_dok.Datum:dd.MM.yyyy}"));

            // The description line is left out when Opis is null, empty or only whitespace.
            if (!string.IsNullOrWhiteSpace(_dok.Opis))
                doc.Blocks.Add(Meta("Opis: " + _dok.Opis));

            doc.Blocks.Add(
                Meta($"Narudžba: {_dok.BrDop}    Datum narudžbe: {_dok.DopDat:dd.MM.yyyy}"));

            doc.Blocks.Add(
                Meta($"Br. dopremnice / fakture: {_dok.BrFak}    Datum isporuke: {_dok.FakDat:dd.MM.yyyy}"));

            // The fiscal receipt line appears only for a positive FiskRacun, so zero prints
            // nothing.
            if (_dok.FiskRacun > 0)
                doc.Blocks.Add(Meta($"Broj fiskalnog računa: {_dok.FiskRacun}"));
        }

        /// <summary>
        /// Generic grid: one bold header row from each column's Header, then one row per item whose
        /// cells come from that column's Value delegate. Column widths are fixed units taken from
        /// Width, not star sizes.
        /// </summary>
        private Table KreirajTabelu(
            IEnumerable<PrintColumn> cols,
            IEnumerable<RobnaStavka> stavke)
        {
            // The columns are materialised once because they are walked repeatedly: for widths,
            // for the header, and again for every item row.
            var kolone = cols.ToList();

            Table tabela = new()
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 8, 0, 4)
            };

            foreach (var c in kolone)
                tabela.Columns.Add(new TableColumn { Width = new GridLength(c.Width) });

            var group = new TableRowGroup();
            tabela.RowGroups.Add(group);

            // HEADER
            var header = new TableRow();
            group.Rows.Add(header);

            foreach (var k in kolone)
            {
                // Header cells get only a bottom border of 1, which draws a single rule under the
                // header row.
                header.Cells.Add(new TableCell(
                    new Paragraph(new Run(k.Header))
                )
                {
                    FontWeight = FontWeights.Bold,
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(2),
                    TextAlignment = TextAlignment.Center
                });
            }
            // REDOVI
            foreach (var s in stavke)
            {
                var row = new TableRow();
                group.Rows.Add(row);

                foreach (var k in kolone)
                {
                    row.Cells.Add(new TableCell(
                        new Paragraph(new Run(k.Value(s)))
                    )
                    {
                        Padding = new Thickness(2, 1, 2, 1)
                    });
                }
            }

            return tabela;
        }

        private void DodajUkupno(
            FlowDocument doc,
            string tekst)
        {
            doc.Blocks.Add(new Paragraph(
                new Run(tekst))
            {
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        /// <summary>
        /// Each item takes two table rows: unit prices on the first, line amounts on the second,
        /// under two matching header rows. The totals table and the PDV specification follow
        /// directly.
        /// </summary>
        private void DodajKalkulaciju(FlowDocument doc)
        {
            Table tabela = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 8, 0, 4)
            };

            // Širine kolona prilagođene A4 za sve obrasce
            double[] widths = { 28, 165, 62, 76, 68, 76, 68, 76, 57, 76, 64, 78 };

            // The twelve widths sum to 894 units. They must stay index-aligned with both header
            // arrays and with v1 and v2, because cells are added by position.
            foreach (double w in widths)
                tabela.Columns.Add(new TableColumn { Width = new GridLength(w) });

            TableRowGroup group = new();
            tabela.RowGroups.Add(group);

            // DVA HEADER REDA
            string[] headerGlavni = {
        "Rbr",
        "NAZIV ROBE",
        "KOLIČINA",
        "FAK. CIJENA",
        "ULAZNI",
        "FAKTURNA",
        "ZAVISNI",
        "NAB. CIJENA",
        "RUC [%]",
        "CIJENA",
        "PDV",
        "CIJENA"
    };

            string[] headerPodnaslov = {
        "",
        "ŠIFRA / KOD ROBE",
        "JMJ",
        "BEZ PDV-a",
        "PDV",
        "CIJENA",
        "TROŠAK",
        "BEZ PDV-a",
        "",
        "BEZ PDV-a",
        "",
        "SA PDV"
    };

            // Both header rows get the same tint so they read as one two-line header.
            var rowGlavni = new TableRow
            {
                Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(238, 244, 250))
            };

            var rowPodnaslov = new TableRow
            {
                Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(238, 244, 250))
            };

            group.Rows.Add(rowGlavni);
            group.Rows.Add(rowPodnaslov);

            for (int i = 0; i < headerGlavni.Length; i++)
            {
                rowGlavni.Cells.Add(TxtCell(
                    headerGlavni[i],
                    true,
                    TextAlignment.Center,
                    7.4,
                    padding: new Thickness(1, 3, 1, 1)
                ));
            }

            for (int i = 0; i < headerPodnaslov.Length; i++)
            {
                rowPodnaslov.Cells.Add(TxtCell(
                    headerPodnaslov[i],
                    true,
                    TextAlignment.Center,
                    6.8,
                    padding: new Thickness(1, 1, 1, 3)
                ));
            }

            // ZBIROVI
            double sumaBezPdv = 0;
            double sumaPdv = 0;
            double sumaVrijednost = 0;
            double sumaZavisni = 0;
            double sumaNc = 0;
            double sumaRuc = 0;
            double sumaCbp = 0;
            double sumaP = 0;
            double sumaC = 0;

            // Counts items, not table rows, so both rows of an item share one shading decision.
            int red = 0;

            bool ulazna = JeUlaznaKalkulacija();

            foreach (var s in _dok.Stavke)
            {
                // For an input calculation Fc is already the net price. Otherwise, when the
                // document carries PDV and the rate is positive, Fc is treated as gross: Fc 117 at
                // 17% gives 117 / 1.17 = 100. In every other case Fc is used unchanged.
                double cijenaBezPdv = ulazna
                    ? s.Fc
                    : _dok.Pdv && s.PdvProc > 0
                        ? s.Fc / (1 + s.PdvProc / 100)
                        : s.Fc;

                double pdv;

                // Non-input: PDV is the gross minus net difference (117 - 100 = 17), or 0 when the
                // document has no PDV. Input: 0 when the document has no PDV or when any cost has
                // DokumentVrsta "JCI". Otherwise it is added on top of the net, so Fc 100 at 17%
                // gives 17.
                if (!ulazna)
                    pdv = _dok.Pdv ? (s.Fc - cijenaBezPdv) : 0;
                else if (!_dok.Pdv || _troskoviKalkulacije.Any(x => x.DokumentVrsta == "JCI"))
                    pdv = 0;
                else
                    pdv = s.Fc * s.PdvProc / 100;

                // Rn računa kao round(FC * Kol, 2)
                double rn = Math.Round(s.Kolicina * s.Fc, 2);
                // Every line amount is rounded to 2 decimals before it is summed, so the totals
                // equal the sum of the printed line values. For example, 3 × 0.3333 = 0.9999
                // prints and adds as 1.00.
                double raBezPdv = Math.Round(s.Kolicina * cijenaBezPdv, 2);
                double raPdv = Math.Round(s.Kolicina * pdv, 2);
                double raZavisni = Math.Round(s.Kolicina * s.ZavisniTrosak, 2);
                double raNc = Math.Round(s.Kolicina * s.Nc, 2);
                // The margin, per-unit PDV and final value amounts are taken as stored on the
                // item, not recalculated here.
                double raRuc = s.RucIznos;
                double raCbezPdv = Math.Round(s.Kolicina * s.CijenaBezPdv, 2);
                double raPdvPoJmj = s.PdvIznos;
                double raC = s.Vrijednost;

                // Nine running totals, one per amount column from index 3 onward in the second
                // row.
                sumaBezPdv += raBezPdv;
                sumaPdv += raPdv;
                sumaVrijednost += rn;
                sumaZavisni += raZavisni;
                sumaNc += raNc;
                sumaRuc += raRuc;
                sumaCbp += raCbezPdv;
                sumaP += raPdvPoJmj;
                sumaC += raC;

                var r1 = new TableRow();
                var r2 = new TableRow();

                group.Rows.Add(r1);
                group.Rows.Add(r2);

                // The post-increment tests the item's zero-based index, so the second, fourth and
                // later items are shaded. Each shaded item's two rows share one brush.
                if (red++ % 2 == 1)
                {
                    var bg = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(248, 249, 250));

                    r1.Background = bg;
                    r2.Background = bg;
                }

                // PRVI RED
                string[] v1 =
{
        s.Rbr.ToString(),
        s.NazivRobe,
        N(s.Kolicina, 3),
        N(cijenaBezPdv, 4),
        N(pdv, 4),
        N(s.Fc, 4),
        N(s.ZavisniTrosak, 4),
        N(s.Nc, 4),
        N(s.Ruc, 2),
        N(s.CijenaBezPdv, 4),
        N(s.PdvPoJmj, 4),
        N(s.Cijena, 4)
    };

                // DRUGI RED
                string[] v2 =
                {
        "",
        $"{s.SifRob}   {s.BarKod}",
        s.Jmj,

        N(raBezPdv, 2),
        N(raPdv, 2),
        N(rn, 2),
        N(raZavisni, 2),
        N(raNc, 2),
        N(raRuc, 2),
        N(raCbezPdv, 2),
        N(raPdvPoJmj, 2),
        N(raC, 2)
    };

                // In the first row only column 1, the item name, is bold and left-aligned; the
                // numeric columns are right-aligned.
                for (int i = 0; i < v1.Length; i++)
                {
                    r1.Cells.Add(TxtCell(
                        v1[i],
                        i == 1,
                        i==1 ? TextAlignment.Left : TextAlignment.Right,
                        7.6,
                        padding: new Thickness(2, 2, 2, 0)
                    ));
                }

                for (int i = 0; i < v2.Length; i++)
                {
                    r2.Cells.Add(TxtCell(
                        v2[i],
                        false,
                        i == 1 ? TextAlignment.Left : TextAlignment.Right,
                        7,
                        padding: new Thickness(2, 0, 2, 2)
                    ));
                }
            }

            doc.Blocks.Add(tabela);
            // UKUPNO
            Table tUkupno = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 2, 0, 8)
            };

            // The totals use their own table: a 2.4-star label column followed by nine equal star
            // columns, one for each sum.
            tUkupno.Columns.Add(new TableColumn
            {
                Width = new GridLength(2.4, GridUnitType.Star)
            });

            for (int i = 0; i < 9; i++)
            {
                tUkupno.Columns.Add(new TableColumn
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }

            var gUkupno = new TableRowGroup();
            tUkupno.RowGroups.Add(gUkupno);

            var rUkupno = new TableRow();
            gUkupno.Rows.Add(rUkupno);

            rUkupno.Cells.Add(TxtCell(
                "UKUPNO:",
                true,
                TextAlignment.Left,
                8
            ));

            // This order must match the amount columns of the second item row, from FAKTURNA/BEZ
            // PDV-a through CIJENA SA PDV.
            double[] vrijednostiUkupno =
            {
                sumaBezPdv,
                sumaPdv,
                sumaVrijednost,
                sumaZavisni,
                sumaNc,
                sumaRuc,
                sumaCbp,
                sumaP,
                sumaC
            };

            foreach (double v in vrijednostiUkupno)
            {
                rUkupno.Cells.Add(TxtCell(
                    N(v, 2),
                    true,
                    TextAlignment.Right,
                    8
                ));
            }

            doc.Blocks.Add(tUkupno);

            DodajPdvSpecifikaciju(doc);
        }

        // Specifikacija PDV-a: grupisanje stavki po PdvProc,
        // kolone: PDV %, vrijednost bez PDV-a, PDV iznos, vrijednost sa PDV-om.
        private void DodajPdvSpecifikaciju(FlowDocument doc)
        {
            doc.Blocks.Add(new Paragraph(new Run("Specifikacija PDV-a:"))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 3),
                FontSize = 8.5
            });

            Table tPdv = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 4) };
            foreach (double w in new[] { 55.0, 95.0, 85.0, 100.0 })
                tPdv.Columns.Add(new TableColumn { Width = new GridLength(w) });

            var gPdv = new TableRowGroup();
            tPdv.RowGroups.Add(gPdv);

            var headerRow = new TableRow();
            gPdv.Rows.Add(headerRow);
            foreach (var h in new[] { "PDV %", "VRIJEDNOST BEZ PDV-a", "PDV IZNOS", "VRIJEDNOST SA PDV-om" })
                headerRow.Cells.Add(TxtCell(h, true, TextAlignment.Center, 7));

            // Items are grouped by exact PdvProc value, and the rates are listed in ascending
            // order.
            foreach (var grupa in _dok.Stavke.GroupBy(x => x.PdvProc).OrderBy(x => x.Key))
            {
                // The base is rounded per line exactly like raCbezPdv, so the base column agrees
                // with the main table's CIJENA BEZ PDV-a total. The stored PdvIznos and Vrijednost
                // sums likewise match the last two totals.
                double osnovica = grupa.Sum(x => Math.Round(x.Kolicina * x.CijenaBezPdv, 2));
                double pdv = grupa.Sum(x => x.PdvIznos);
                double ukupno = grupa.Sum(x => x.Vrijednost);

                var row = new TableRow();
                gPdv.Rows.Add(row);
                foreach (var v in new[] { N(grupa.Key, 1) + "%", N(osnovica, 2), N(pdv, 2), N(ukupno, 2) })
                    row.Cells.Add(TxtCell(v, false, TextAlignment.Right, 7.5));
            }

            // Footer: ukupno po svim PDV stopama zajedno.
            var footer = new TableRow();
            gPdv.Rows.Add(footer);
            // The footer recomputes the sums over all items instead of adding up the group rows;
            // both use the same per-line rounding.
            double uOsnovica = _dok.Stavke.Sum(x => Math.Round(x.Kolicina * x.CijenaBezPdv, 2));
            double uPdv = _dok.Stavke.Sum(x => x.PdvIznos);
            double uUk = _dok.Stavke.Sum(x => x.Vrijednost);
            foreach (var v in new[] { "Uk:", N(uOsnovica, 2), N(uPdv, 2), N(uUk, 2) })
                footer.Cells.Add(TxtCell(v, true, TextAlignment.Right, 7.5));

            doc.Blocks.Add(tPdv);
        }

        // Povratnica kupca/dobavljaca: iste stavke, samo redukovane kolone
        // (rbr, naziv, sifra+bar, jmj, povratna kolicina sa 3 dec. mjesta,
        // cij. bez PDV, PDV %, PDV iznos, cijena sa PDV, iznos).
        private void DodajPovratKupcaIliDobavljaca(FlowDocument doc, bool dobavljac)
        {
            // A supplier return derives prices from Fc, treating it as gross only when the
            // document has PDV and the rate is positive. Two units at Fc 117 and 17% print a net
            // price of 100, PDV of 2 × (117 - 100) = 34.00 and an amount of 234.00. Without PDV,
            // or at a zero rate, the PDV amount is 0. A customer return prints the item's stored
            // CijenaBezPdv, PdvIznos, Cijena and Vrijednost instead.
            var cols = new List<PrintColumn>
            {
                new("Rbr", 32, s => s.Rbr.ToString()),
                new("Naziv robe", 190, s => s.NazivRobe),
                new("Šifra / kod robe", 105, s => $"{s.SifRob}  {s.BarKod}"),
                new("JMJ", 40, s => s.Jmj),
                new("Povratna količina", 78, s => N(s.Kolicina, 3)),
                new("Cij. bez PDV", 82, s => N(dobavljac ? (s.PdvProc > 0 && _dok.Pdv ? s.Fc / (1 + s.PdvProc / 100) : s.Fc) : s.CijenaBezPdv, 4)),
                new("PDV %", 52, s => N(s.PdvProc, 1)),
                new("PDV iznos", 72, s => N(dobavljac ? Math.Round(s.Kolicina * ((_dok.Pdv ? s.Fc : 0) - (s.PdvProc > 0 && _dok.Pdv ? s.Fc / (1 + s.PdvProc / 100) : (_dok.Pdv ? s.Fc : 0))), 2) : s.PdvIznos, 2)),
                new("Cijena sa PDV", 82, s => N(dobavljac ? s.Fc : s.Cijena, 4)),
                new("Iznos", 82, s => N(dobavljac ? Math.Round(s.Kolicina * s.Fc, 2) : s.Vrijednost, 2))
            };

            doc.Blocks.Add(KreirajTabelu(cols, _dok.Stavke));

            // The net total rounds each line before summing, using the same net price rule as the
            // supplier columns above.
            double ukBezPdv = _dok.Stavke.Sum(s =>
                dobavljac
                    ? Math.Round(s.Kolicina * (s.PdvProc > 0 && _dok.Pdv ? s.Fc / (1 + s.PdvProc / 100) : s.Fc), 2)
                    : Math.Round(s.Kolicina * s.CijenaBezPdv, 2));
            // For a supplier, the PDV total is the rounded gross line minus the rounded net line.
            // Net plus PDV therefore equals the sum of the rounded Iznos lines, and it falls to 0
            // when the document has no PDV.
            double ukPdvIznos = _dok.Stavke.Sum(s =>
                dobavljac
                    ? (Math.Round(s.Kolicina * s.Fc, 2) - Math.Round(s.Kolicina * (s.PdvProc > 0 && _dok.Pdv ? s.Fc / (1 + s.PdvProc / 100) : s.Fc), 2))
                    : s.PdvIznos);

            // The gross total is derived from the two sums rather than summed separately from the
            // items.
            double sumaUkupno = ukBezPdv + ukPdvIznos;

            // The N2 format follows the current culture's digit grouping and decimal separator.
            DodajUkupno(doc,
                $"UKUPNO bez PDV: {ukBezPdv:N2}    PDV: {ukPdvIznos:N2}    UKUPNO sa PDV: {sumaUkupno:N2}");
        }
    }
}
