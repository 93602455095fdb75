/*
 * Summarises calculation costs and prints them into a WPF FlowDocument. Izracunaj builds a rounded
 * totals record from goods, manual costs and the cost list. DodajStampu derives the manual part
 * from the saved in-NC total, then adds a heading, a cost table, any customs-estimate notes, a
 * totals paragraph with the JCI comparison and, when figures disagree, a red NC check line.
 */
using FinansWpf.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinansWpf.Services
{
    public sealed record KalkulacijaTroskoviZbir(
        double Roba, double UListiUNc, double Rucni, double VanNc, double Pdv, double Jci, double UJci, int BrojJci)
    {
        public double Troskovi => Math.Round(UListiUNc + Rucni, 2);
        public double Nabavna => Math.Round(Roba + Troskovi, 2);
        public double Razlika => Math.Round(Nabavna - Jci, 2);
        public string Kontrola => KontrolaZa(Nabavna);

        /// <summary>
        /// Takes the NC to compare as a parameter so printing can use the saved NC instead of the
        /// recomputed Nabavna. With no JCI entries only a notice is returned.
        /// </summary>
        public string KontrolaZa(double stvarnaNabavna)
        {
            if (BrojJci == 0) return "JCI osnovica nije unesena — poređenje nije dostupno.";
            return $"JCI osnovica: {Jci:N2} KM   |   Razlika nabavna − JCI: {Math.Round(stvarnaNabavna - Jci, 2):N2} KM   |   Roba + troškovi označeni u JCI: {Roba + UJci:N2} KM. Razlika je informativna; provjeri obuhvat troškova prema JCI dokumentu.";
        }
    }

    public static class KalkulacijaTroskoviPregled
    {
        public static KalkulacijaTroskoviZbir Izracunaj(double roba, double rucni, IEnumerable<KalkulacijaTrosak> troskovi)
        {
            var lista = troskovi.ToList();
            // The JCI count becomes BrojJci, which switches KontrolaZa between a notice and a
            // comparison.
            var jci = lista.Where(x => x.DokumentVrsta.Equals("JCI", StringComparison.OrdinalIgnoreCase)).ToList();
            return new KalkulacijaTroskoviZbir(
                Math.Round(roba, 2),
                Math.Round(lista.Where(x => x.UlaziUNc).Sum(x => x.Iznos), 2),
                Math.Round(rucni, 2),
                Math.Round(lista.Where(x => !x.UlaziUNc).Sum(x => x.Iznos), 2),
                Math.Round(lista.Sum(x => x.Pdv), 2),
                Math.Round(jci.Sum(x => x.JciOsnovica), 2),
                Math.Round(lista.Where(x => x.UkljucenUJci).Sum(x => x.Iznos), 2),
                jci.Count);
        }

        public static void DodajStampu(System.Windows.Documents.FlowDocument doc, IEnumerable<KalkulacijaTrosak> troskovi,
                                       double roba, double zt, double nc)
        {
            var lista = troskovi.ToList();
            // Manual costs are zt minus the listed in-NC amounts, so the summary's Troskovi equals
            // zt. Example: zt 150 with listed in-NC costs of 100 gives rucni 50.
            var zbir = Izracunaj(roba, zt - lista.Where(x => x.UlaziUNc).Sum(x => x.Iznos), lista);
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("REKAPITULACIJA TROŠKOVA KALKULACIJE"))
            {
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 10,
                Margin = new System.Windows.Thickness(0, 12, 0, 5),
                KeepWithNext = true
            });
            var tabela = new System.Windows.Documents.Table { FontSize = 8, CellSpacing = 0, Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            // Six star-sized columns, one for each header cell below.
            foreach (var w in new[] { 2.8, 1.4, 1, 1, .7, .7 })
                tabela.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(w, System.Windows.GridUnitType.Star) });
            var grupa = new System.Windows.Documents.TableRowGroup();
            tabela.RowGroups.Add(grupa);
            // Appends one row to the shared group; head rows are bold on a light background.
            void Red(string[] vrijednosti, bool head = false)
            {
                var red = new System.Windows.Documents.TableRow();
                foreach (string s in vrijednosti)
                    red.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(s))
                    { Margin = new System.Windows.Thickness(0), FontSize = 8 })
                    { Padding = new System.Windows.Thickness(4), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(.4),
                      Background = head ? System.Windows.Media.Brushes.WhiteSmoke : System.Windows.Media.Brushes.Transparent,
                      FontWeight = head ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal });
                grupa.Rows.Add(red);
            }
            Red(new[] { "Dokument / vrsta troška", "Broj dokumenta", "Osnovica / trošak", "PDV", "U NC", "KUF red" }, true);
            foreach (var t in lista)
                Red(new[] { t.DokumentVrsta + " / " + t.Vrsta, t.BrojDokumenta, t.Iznos.ToString("N2"), t.Pdv.ToString("N2"), t.UlaziUNc ? "DA" : "NE", t.KufStatus });
            // The manual row is added only when the amount is at least half a cent. The
            // placeholder row appears only when there are neither listed nor manual costs.
            if (Math.Abs(zbir.Rucni) > 0.005)
                Red(new[] { "Ručno raspoređeni / raniji troškovi", "", zbir.Rucni.ToString("N2"), "", "DA", "—" });
            if (lista.Count == 0 && Math.Abs(zbir.Rucni) <= 0.005) Red(new[] { "Nema dodatnih troškova", "", "0,00", "0,00", "—", "—" });
            doc.Blocks.Add(tabela);
            // Prints the note of each JCI entry that carries a customs-estimate marker written by
            // ZabiljeziProcjenu.
            foreach (var jciTrosak in lista.Where(x => x.DokumentVrsta == "JCI" && x.Napomena.Contains("[CARINSKA PROCJENA:")))
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("JCI " + jciTrosak.BrojDokumenta + ": " + jciTrosak.Napomena))
                { FontSize = 8.5, Margin = new System.Windows.Thickness(0, 2, 0, 5) });
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                $"Roba bez PDV-a: {roba:N2} KM    |    Troškovi u NC: {zt:N2} KM    |    Nabavna vrijednost: {nc:N2} KM\n" +
                $"Troškovi van NC: {zbir.VanNc:N2} KM    |    PDV po dokumentima troškova: {zbir.Pdv:N2} KM\n" + zbir.KontrolaZa(nc)))
            { FontSize = 8.5, Margin = new System.Windows.Thickness(0, 2, 0, 8) });
            // Example: nc 1200, roba 1000, zt 150 gives 50.00, so the warning is added. Gaps of
            // 0.01 or less are not shown.
            var ocekivanaNc = Math.Round(nc - roba - zt, 2);
            if (Math.Abs(ocekivanaNc) > 0.01)
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                    $"KONTROLA NC: roba bez PDV-a + troškovi = {roba + zt:N2} KM; NV iz stavki = {nc:N2} KM; razlika {ocekivanaNc:N2} KM. Provjeri oznaku PDV-a i sačuvanu NC. Razlika nije dodatni trošak."))
                { FontSize = 8.5, Foreground = System.Windows.Media.Brushes.DarkRed, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        }
    }
}
