/*
 * Builds printable WPF FlowDocuments for the goods documents of the RM module. These are the price
 * calculation in a retail (KCM) or wholesale (KCV) layout, opening stock, internal receipts and
 * returns, transfers between objects, and surplus or write-off. Each public method takes a
 * RobniDokument with its Stavke, the company lines and sometimes a Komitent, and starts a
 * landscape page through Stampanje.NoviDokument. It then appends blocks in order: header table,
 * title, item table with a totals row, optional note, signature block. Row values are rounded to
 * two decimals before summing, so every totals row equals the sum of its printed column. The class
 * holds no fields, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services
{
    /// <summary>
    /// Modul RM — obrasci robnih dokumenata: kalkulacija (KCM/KCV), početno stanje,
    /// interni ulazi/povrati, prenos, višak i otpis.
    /// Dokumenti se prave kroz Stampanje.NoviDokument.
    /// </summary>
    public static class FinansObrasci
    {
        // ---- helpers --------------------------------------------------

        private static TableCell C(string text, bool bold = false, double size = 7.4,
                                   TextAlignment align = TextAlignment.Left,
                                   Brush? bg = null) =>
            new TableCell(new Paragraph(new Run(text ?? ""))
            {
                Margin = new Thickness(1), FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align
            })
            {
                // Every table cell gets a thin black border and small padding. A null bg falls
                // back to Transparent, so a Background set on the whole row (the alternating
                // shading in InterniRobniDokument) shows through cells that pass no colour.
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.6), Padding = new Thickness(1.5), Background = bg ?? Brushes.Transparent
            };

        // bez okvira — za kolone unutar zaglavlja firma/dobavljač
        private static TableCell C0(string text, bool bold = false, double size = 9,
                                    TextAlignment align = TextAlignment.Left) =>
            new TableCell(new Paragraph(new Run(text ?? ""))
            {
                Margin = new Thickness(0, 1, 0, 1), FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align
            })
            { BorderThickness = new Thickness(0), Padding = new Thickness(0) };

        /// <summary>
        /// Formats with the standard N format of the current culture, so group separators are
        /// included. Callers pass 4 decimals for unit prices, 3 for quantities and the default 2
        /// for amounts and rates.
        /// </summary>
        private static string N(double v, int d = 2) => v.ToString("N" + d);

        // ==================================================================
        //  KALKULACIJA CIJENA — KCM (maloprodaja) / KCV (veleprodaja)
        // ==================================================================
        public static FlowDocument Kalkulacija(RobniDokument d, string nazivObjekta,
                                               IReadOnlyList<string> firma, Komitent? dobavljac)
            => d.TipObj == "M"
                ? Kcm(d, nazivObjekta, firma, dobavljac)
                : Kcv(d, nazivObjekta, firma, dobavljac);

        /// <summary>Početno stanje robe sa cijenama i RUC-om.</summary>
        public static FlowDocument PocetnoStanje(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma)
        {
            // The object type is compared ignoring case, so "v" also counts as wholesale. The flag
            // only switches column and summary labels; no computed value depends on it.
            bool veleprodaja = string.Equals(d.TipObj, "V", StringComparison.OrdinalIgnoreCase);
            // Font size and page padding are set right after the document is created, so they
            // apply to every block added below.
            var doc = Stampanje.NoviDokument(landscape: true);
            doc.FontSize = 9;
            doc.PagePadding = new Thickness(24, 20, 24, 26);

            // Borderless header split 58:42 in star units, so the proportion holds at any page
            // width: firm lines on the left, object, date and description on the right.
            var h = new Table { Margin = new Thickness(0, 0, 0, 7), CellSpacing = 0 };
            h.Columns.Add(new TableColumn { Width = new GridLength(58, GridUnitType.Star) });
            h.Columns.Add(new TableColumn { Width = new GridLength(42, GridUnitType.Star) });
            var hg = new TableRowGroup();
            var hr = new TableRow();
            // Only non-blank firm lines are kept, at most eight. An empty firma list gives an
            // empty left cell rather than an error.
            string firmaTxt = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8));
            // When Opis is blank the text ends with a newline. The TrimEnd below removes it, so no
            // empty line is printed under the date.
            string objTxt = $"Objekat: {d.TipObj}{d.SifObj} - {nazivObjekta}\n" +
                            $"Datum: {d.Datum:dd.MM.yyyy}\n" +
                            (string.IsNullOrWhiteSpace(d.Opis) ? "" : "Opis: " + d.Opis);
            hr.Cells.Add(C0(firmaTxt, false, 8.4));
            hr.Cells.Add(C0(objTxt.TrimEnd(), true, 8.4));
            hg.Rows.Add(hr); h.RowGroups.Add(hg);
            doc.Blocks.Add(h);

            // The title carries the document key built as object type, object code, slash,
            // document type, dash, number. Every form in this class uses the same pattern.
            doc.Blocks.Add(new Paragraph(new Run($"POČETNO STANJE ROBE  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
            {
                FontSize = 14.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 9)
            });

            var t = new Table { CellSpacing = 0 }; t.Margin = new Thickness(0, 0, 0, 5);
            // Twelve star-width columns summing to 100.5 parts, the name column taking 22 of them.
            // The count must stay equal to the twelve header texts, the twelve cells per item row
            // and the twelve totals cells.
            foreach (double w in new[] { 3.0, 5.5, 22.0, 4.5, 5.5, 7.0, 8.0, 7.5, 9.0, 9.0, 9.0, 10.5 }) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var hdr = new[] { "Rbr", "Šifra", "Naziv robe", "JMJ", "PDV %", "Količina", "Nabavna cijena", "RUC / JM", veleprodaja ? "Cijena bez PDV-a" : "Cijena bez PDV-a", "Nabavni iznos", "RUC iznos", veleprodaja ? "Iznos bez PDV-a" : "Vrijednost bez PDV-a" };
            var hg2 = new TableRowGroup();
            // Both the header row and each header cell are coloured Gainsboro. The cell colour is
            // passed explicitly, so it does not depend on the transparent default.
            var hr2 = new TableRow { Background = Brushes.Gainsboro };
            foreach (var s in hdr) hr2.Cells.Add(C(s, bold: true, size: 6.9, align: TextAlignment.Center, bg: Brushes.Gainsboro));
            hg2.Rows.Add(hr2);

            // Running totals of the rounded row values for purchase value, RUC amount and value
            // without VAT.
            double ukC = 0, ukR = 0, ukBez = 0;
            foreach (var p in d.Stavke)
            {
                // Cijena is the source price. When it is practically zero (below 1e-7) a positive
                // DuzCijena is used instead; otherwise the zero stays and the row shows zero sale
                // values.
                double bruto = p.Cijena;
                if (Math.Abs(bruto) < 1e-7 && p.DuzCijena > 0) bruto = p.DuzCijena;
                // The price is treated as gross and reduced by PdvProc, e.g. 11.70 at 17 % gives
                // 11.70 / 1.17 = 10.00. A rate of zero or below leaves the price unchanged.
                double bez = p.PdvProc > 0 ? bruto / (1 + p.PdvProc / 100.0) : bruto;
                // RUC per unit is net price minus Nc. With Nc 8.00 the example gives 2.00, and the
                // value turns negative when the net price is below cost.
                double ruc = bez - p.Nc;
                // Each amount is Kolicina times the unit figure, rounded to two decimals before it
                // is added to the totals. With Kolicina 3 the example gives 24.00, 6.00 and 30.00.
                double nabV = Math.Round(p.Kolicina * p.Nc, 2);
                double rucV = Math.Round(p.Kolicina * ruc, 2);
                double bezV = Math.Round(p.Kolicina * bez, 2);
                ukC += nabV; ukR += rucV; ukBez += bezV;
                var r = new TableRow();
                // Cells are added in the exact order of the hdr array. Inserting a column means
                // changing the widths, headers, this row and the totals row together.
                r.Cells.Add(C(p.Rbr.ToString(), size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(p.SifRob.ToString(), size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(p.NazivRobe, size: 7.4, align: TextAlignment.Left));
                r.Cells.Add(C(p.Jmj, size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(N(p.PdvProc, 2), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(p.Kolicina, 3), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(p.Nc, 4), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(ruc, 4), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(bez, 4), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(nabV, 2), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(rucV, 2), size: 7.4, align: TextAlignment.Right));
                // The value without VAT is the only bold cell in the item row, marking it as the
                // row's result.
                r.Cells.Add(C(N(bezV, 2), bold: true, size: 7.4, align: TextAlignment.Right));
                hg2.Rows.Add(r);
            }
            // The totals row keeps twelve cells so it lines up with the columns. Only the last
            // three are filled, and every cell, the UKUPNO label included, is right-aligned.
            var tot = new TableRow { Background = Brushes.WhiteSmoke, FontWeight = FontWeights.Bold };
            foreach (var s in new[] { "", "", "UKUPNO", "", "", "", "", "", "", N(ukC, 2), N(ukR, 2), N(ukBez, 2) })
                tot.Cells.Add(C(s, bold: true, size: 7.1, align: TextAlignment.Right, bg: Brushes.WhiteSmoke));
            hg2.Rows.Add(tot);
            t.RowGroups.Add(hg2);
            doc.Blocks.Add(t);
            // Repeats the grand total without VAT under the table. The label wording is the one
            // place where the wholesale flag shows in the summary.
            doc.Blocks.Add(new Paragraph(new Run(veleprodaja ? $"Ukupan iznos bez PDV-a: {ukBez:N2} KM" : $"Ukupna vrijednost bez PDV-a: {ukBez:N2} KM")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });
            // The signature block is appended last so it closes the page content.
            Potpis(doc);
            return doc;
        }

        /// <summary>Zaglavlje kalkulacije (KCM/KCV): firma, objekat, dobavljač i faktura.</summary>
        private static void Zaglavlje(FlowDocument doc, string obrazac, RobniDokument d, string nazivObjekta,
                                      IReadOnlyList<string> firma, Komitent? dob)
        {
            // The form code (KCM or KCV) sits right-aligned above the centered calculation number,
            // which uses the shared document key pattern.
            doc.Blocks.Add(new Paragraph(new Run("Obrazac " + obrazac))
            { FontSize = 10, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 0, 4) });
            doc.Blocks.Add(new Paragraph(new Run($"KALKULACIJA CIJENA BROJ  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
            { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });

            // Two equal borderless columns: firm, object and date on the left, supplier and
            // invoice on the right.
            var t = new Table { Margin = new Thickness(0, 0, 0, 10) };
            t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var rg = new TableRowGroup();
            var r1 = new TableRow();
            // Keeps at most ten non-blank firm lines. The object line is added only when
            // nazivObjekta is non-blank, while the date line is always added, so an empty firma
            // makes the text start with a newline.
            string left = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(10));
            if (!string.IsNullOrWhiteSpace(nazivObjekta)) left += $"\nObjekat: {d.TipObj}{d.SifObj} - {nazivObjekta}";
            left += $"\nDatum sačinjavanja kalkulacije: {d.Datum:dd.MM.yyyy}";
            // Without a supplier the right column keeps a bare label, followed only by the invoice
            // line.
            string right = dob == null
                ? "Dobavljač:"
                : $"Dobavljač: {dob.Tip}{dob.Sifra}  {dob.Naziv}";
            if (dob != null)
            {
                if (!string.IsNullOrWhiteSpace(dob.Naziv2)) right += "\n" + dob.Naziv2;
                if (!string.IsNullOrWhiteSpace(dob.Adresa)) right += "\n" + dob.Adresa;
                // Post code and place share one line. Trim removes the joining space when one of
                // them is empty, and the line is skipped when both are blank.
                if (!string.IsNullOrWhiteSpace(dob.Posta) || !string.IsNullOrWhiteSpace(dob.Mjesto)) right += "\n" + (dob.Posta + " " + dob.Mjesto).Trim();
                if (!string.IsNullOrWhiteSpace(dob.IdBroj)) right += "\nID broj: " + dob.IdBroj;
                // The VAT number is appended to the current last line, not a new one. It follows
                // the ID line when IdBroj is set; otherwise it follows the previous address or
                // name line.
                if (!string.IsNullOrWhiteSpace(dob.PdvBroj)) right += "   PDV broj: " + dob.PdvBroj;
            }
            // The invoice line is always printed, with a dash when BrFak is blank. FakDat is
            // formatted even then.
            right += $"\nFaktura br. {(string.IsNullOrWhiteSpace(d.BrFak) ? "—" : d.BrFak)} od {d.FakDat:dd.MM.yyyy}";
            r1.Cells.Add(C0(left, false, 8.6));
            r1.Cells.Add(C0(right, false, 8.6));
            rg.Rows.Add(r1); t.RowGroups.Add(rg);
            doc.Blocks.Add(t);
        }

        /// <summary>KCM — maloprodaja: od fakturne i nabavne cijene do maloprodajne
        /// cijene sa PDV-om.</summary>
        private static FlowDocument Kcm(RobniDokument d, string nazivObjekta,
                                        IReadOnlyList<string> firma, Komitent? dob,
                                        IEnumerable<KalkulacijaTrosak>? troskovi = null)
        {
            // Retail calculation on a landscape page with font 9. The shared header comes from
            // Zaglavlje before the item table is built.
            var doc = Stampanje.NoviDokument(landscape: true);
            doc.FontSize = 9;
            Zaglavlje(doc, "KCM", d, nazivObjekta, firma, dob);

            // 17 kolona KCM-a.
            var t = new Table { CellSpacing = 0 };
            // Seventeen widths, one per header text, per item cell and per totals cell. Changing
            // one of these four lists means changing all of them.
            foreach (double w in new[] {2.5, 4, 13, 3, 4.5, 6, 6.5, 5.5, 6, 6.5,4.5,6,7,4.5,6,7,6.5})
                t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var g = new TableRowGroup();
            var h1 = new TableRow();
            foreach (var w in new[]{"Redni broj","Šifra artikla","Trgovački naziv robe","Jed. mjere","Količina","Fakturna cijena po jedinici mjere bez PDV-a","Fakturna vrijednost bez PDV-a","Zavisni troškovi bez PDV-a","Nabavna cijena po jedinici mjere bez PDV-a","Nabavna, odnosno sopstvena vrijednost bez PDV-a","RUC %","RUC iznos KM","Prodajna vrijednost proizvoda ili robe bez PDV-a","Stopa PDV-a","Iznos PDV-a","Maloprodajna vrijednost sa PDV-om","Jedinična prodajna cijena sa PDV-om"}) h1.Cells.Add(C(w,true,6.6,TextAlignment.Center,Brushes.WhiteSmoke));
            g.Rows.Add(h1);
            // A second header row numbers the columns 1 to 17 in plain cells.
            var h2=new TableRow(); for(int i=1;i<=17;i++)h2.Cells.Add(C(i.ToString(),true,7,TextAlignment.Center)); g.Rows.Add(h2);

            // Whether the invoice price is reduced by VAT depends on the document's Pdv flag. The
            // sale price below is reduced by PdvProc whenever the rate is positive, whatever the
            // flag says.
            bool pdv=d.Pdv;
            double svFv=0,svZav=0,svNv=0,svRuc=0,svBez=0,svPdv=0,svMpV=0;
            int j=0;
            foreach (var p in d.Stavke)
            {
                var r=new TableRow();
                // stopa is the gross-to-net divisor. It is 1 when the document has no VAT or the
                // item rate is zero, so the invoice price then passes through unchanged.
                double stopa = pdv && p.PdvProc > 0 ? 1 + p.PdvProc/100.0 : 1;
                // For TipDok 1 and 21, Fc and Nc are used exactly as stored. For other types Fc is
                // divided by stopa and unit cost is rebuilt as that net price plus ZavisniTrosak:
                // Fc 11.70 at 17 % with Pdv set and cost 0.50 gives 10.00 and 10.50.
                double fcNaPdv = d.TipDok is 1 or 21 ? p.Fc : p.Fc / stopa;
                double zav = p.ZavisniTrosak;
                double nabCij = d.TipDok is 1 or 21 ? p.Nc : fcNaPdv + zav;
                double cij = p.Cijena;
                // Cijena is the retail price with VAT. 14.04 at 17 % gives 12.00 net, so the
                // per-unit RUC in the example is 12.00 - 10.50 = 1.50.
                double bezPdv = p.PdvProc>0? cij/(1+p.PdvProc/100.0):cij;
                double ruc = bezPdv-nabCij;
                // The RUC percentage is relative to unit cost: 1.50 / 10.50 = 14.29 %. A zero cost
                // prints 0 instead of dividing by zero.
                double rucPct = nabCij != 0 ? 100.0*ruc/nabCij : 0;
                // Row amounts are Kolicina times unit figures rounded to two decimals. Kolicina 2
                // in the example gives invoice value 20.00, dependent costs 1.00, cost 21.00, RUC
                // 3.00, net 24.00 and retail value 28.08.
                double fvBez=Math.Round(p.Kolicina*fcNaPdv,2);
                double zavV=Math.Round(p.Kolicina*zav,2);
                double nabV=Math.Round(p.Kolicina*nabCij,2);
                double rucV=Math.Round(p.Kolicina*ruc,2);
                double bezV=Math.Round(p.Kolicina*bezPdv,2);
                double mpV=Math.Round(p.Kolicina*cij,2);
                // The VAT amount is the difference of the two rounded values, 28.08 - 24.00 =
                // 4.08. The printed net value plus VAT therefore matches the printed retail value
                // rather than a separately computed tax.
                double pdvV=Math.Round(mpV-bezV,2);
                svFv+=fvBez; svZav+=zavV; svNv+=nabV; svRuc+=rucV; svBez+=bezV; svPdv+=pdvV; svMpV+=mpV;
                // The ordinal comes from the counter j, not from Rbr, so rows are numbered 1 to n
                // in Stavke order even when Rbr has gaps.
                r.Cells.Add(C((++j).ToString(),size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(p.SifRob.ToString(),size:7.4,align:TextAlignment.Left));
                r.Cells.Add(C(p.NazivRobe,size:7.4,align:TextAlignment.Left));
                r.Cells.Add(C(p.Jmj,size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(N(p.Kolicina,3),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(fcNaPdv,4),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(fvBez,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(zavV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(nabCij,4),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(nabV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(rucPct,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(rucV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(bezV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(p.PdvProc,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(pdvV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(mpV,2),size:7.4,align:TextAlignment.Right));
                // The unit retail price with VAT closes the row in bold, printed with two
                // decimals, not the four used for the other unit prices.
                r.Cells.Add(C(N(cij,2),bold:true,size:7.4,align:TextAlignment.Right));
                g.Rows.Add(r);
            }
            var tot=new TableRow{FontWeight=FontWeights.Bold,Background=Brushes.WhiteSmoke};
            // Seventeen totals cells. Unit prices, rates and quantity stay blank, and only the
            // value columns are summed from the rounded row amounts.
            foreach(var s in new[]{"","","SVEGA","","","",N(svFv),N(svZav),"",N(svNv),"",N(svRuc),N(svBez),"",N(svPdv),N(svMpV),""})tot.Cells.Add(C(s,bold:true,size:6.8,align:TextAlignment.Right));
            g.Rows.Add(tot);
            t.RowGroups.Add(g);
            doc.Blocks.Add(t);
            Potpis(doc);
            return doc;
        }

        /// <summary>KCV — veleprodaja: prodajna cijena bez PDV-a i razlika u cijeni
        /// u odnosu na nabavnu cijenu.</summary>
        private static FlowDocument Kcv(RobniDokument d, string nazivObjekta,
                                        IReadOnlyList<string> firma, Komitent? dob)
        {
            // The wholesale form uses a smaller font and tighter padding than Kcm. Its header
            // comes from the same Zaglavlje with code KCV.
            var doc = Stampanje.NoviDokument(landscape: true); doc.FontSize = 8.4;
            doc.PagePadding = new Thickness(20, 22, 20, 26);
            Zaglavlje(doc, "KCV", d, nazivObjekta, firma, dob);

            var t = new Table { CellSpacing = 0 };
            // Thirteen widths matching the thirteen header texts, item cells and totals cells.
            // Unlike KCM there is no article code column.
            foreach (double w in new[] { 2.5, 14.0, 3.5, 4.5, 6.2, 7.2, 6.5, 6.5, 7.2, 5.4, 6.6, 7.4, 6.8 })
                t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var g = new TableRowGroup();
            var h1 = new TableRow();
            foreach (var w in new[] { "Redni broj", "Trgovački naziv proizvoda ili robe", "Jed. mjere", "Količina",
                "Fakturna cijena po jedinici mjere bez PDV-a", "Fakturna vrijednost bez PDV-a", "Zavisni troškovi bez PDV-a", "Nabavna cijena po jedinici mjere bez PDV-a",
                "Nabavna vrijednost bez PDV-a", "Stopa razlike u cijeni", "Iznos razlike u cijeni", "Prodajna vrijednost proizvoda ili robe bez PDV-a", "Prodajna cijena po jedinici mjere bez PDV-a" })
                h1.Cells.Add(C(w, bold: true,size:6.7, align: TextAlignment.Center, bg: Brushes.WhiteSmoke));
            g.Rows.Add(h1);
            var h2 = new TableRow();
            // The numbering row counts 1 to 13, the column count of this form.
            for (int i = 1; i <= 13; i++) h2.Cells.Add(C(i.ToString(), bold: true, size: 7, align: TextAlignment.Center));
            g.Rows.Add(h2);

            // Whether invoice prices include VAT is taken from the supplier's Pdv flag, not from
            // the document. With no supplier the flag is false and Fc is used as is.
            bool pdv = dob?.Pdv ?? false;
            double svFc = 0, svFv = 0, svNc = 0, svNv = 0, svPv = 0; int j = 0;
            foreach (var p in d.Stavke)
            {
                // stopa always reflects the item rate, while omj applies it to the invoice price
                // only for VAT-registered suppliers.
                double stopa = p.PdvProc>0 ? 1+p.PdvProc/100.0:1;
                double omj = pdv ? stopa : 1;
                // Example: Fc 11.70 at PdvProc 17 from a supplier with Pdv gives fi = 10.00;
                // without the flag fi stays 11.70.
                double fi = p.Fc / omj;
                double nc = p.Nc;
                // A stored Nc of practically zero is rebuilt as fi plus ZavisniTrosak (10.00 +
                // 0.50 = 10.50). A non-zero Nc is kept as stored.
                if (Math.Abs(nc)<5e-7) nc = fi + p.ZavisniTrosak;
                // The dependent cost column is derived back as nc minus fi, so with a stored Nc it
                // reflects that Nc rather than ZavisniTrosak. Float residues below 5e-7 are
                // snapped to 0 so they do not print as -0.00.
                double zavTr = nc - fi; if (Math.Abs(zavTr) < 5e-7) zavTr = 0;
                // The sale price prefers a positive DuzCijena and falls back to Cijena. It is
                // reduced by PdvProc whenever the rate is positive, regardless of the supplier
                // flag: 14.04 gives 12.00.
                double pcArt = p.DuzCijena>1e-7 ? p.DuzCijena : p.Cijena;
                double pc = p.PdvProc>0 ? pcArt/stopa : pcArt;
                // The price difference is 12.00 - 10.50 = 1.50 with rate 14.29 % relative to nc.
                // The rate is 0 when nc is zero.
                double razl = pc-nc;
                double rzlPct = nc != 0 ? 100.0*razl/nc : 0;
                // Row amounts are rounded to two decimals before summing, as in the other forms.
                // With Kolicina 2 the example gives 20.00, 1.00, 21.00, 3.00 and 24.00.
                double fvBez=Math.Round(p.Kolicina*fi,2);
                double zavV=Math.Round(p.Kolicina*zavTr,2);
                double nabV=Math.Round(p.Kolicina*nc,2);
                double razV=Math.Round(p.Kolicina*razl,2);
                double pcV=Math.Round(p.Kolicina*pc,2);
                // svFc sums invoice values, svFv dependent costs, svNc purchase values, svNv
                // difference amounts and svPv sale values. The totals row places each under its
                // matching column.
                svFc+=fvBez; svFv+=zavV; svNc+=nabV; svNv+=razV; svPv+=pcV;
                var r = new TableRow();
                r.Cells.Add(C((++j).ToString(),      size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(p.NazivRobe,           size: 7.4));
                r.Cells.Add(C(p.Jmj,                  size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(N(p.Kolicina,3),        size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(fi,4),                size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(fvBez,2),            size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(zavV,2),             size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(nc,4),                size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(nabV,2),              size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(rzlPct,2),         size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(razV,2),             size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(pcV,2),         size: 7.4, align: TextAlignment.Right));
                // The unit sale price without VAT is the last, bold column, printed with four
                // decimals.
                r.Cells.Add(C(N(pc,4),       bold: true, size: 7.4, align: TextAlignment.Right));
                g.Rows.Add(r);
            }
            var tot = new TableRow { FontWeight = FontWeights.Bold,Background=Brushes.WhiteSmoke };
            // Thirteen totals cells aligned with the columns. Rate and unit-price columns stay
            // blank.
            foreach (var s in new[] { "", "SVEGA", "", "", "", N(svFc,2), N(svFv,2), "", N(svNc,2), "", N(svNv,2), N(svPv,2), "" })
                tot.Cells.Add(C(s, bold: true, size: 6.8, align: TextAlignment.Right));
            g.Rows.Add(tot); t.RowGroups.Add(g); doc.Blocks.Add(t);
            Potpis(doc);
            return doc;
        }

        // ==================================================================
        //  Ostali interni dokumenti modula RM — moraju imati svoj izlaz,
        //  a ne otvarati kalkulaciju pogrešnog obrasca.
        // ==================================================================
        /// <summary>Interni ulazi i povrati robe.</summary>
        public static FlowDocument InterniRobniDokument(RobniDokument d, string nazivObjekta,
                                                         IReadOnlyList<string> firma, Komitent? partner)
        {
            // Internal receipts and returns use their own landscape layout and title, separate
            // from the calculation forms.
            var doc = Stampanje.NoviDokument(landscape: true); doc.FontSize = 8.7;
            doc.PagePadding = new Thickness(22, 20, 22, 26);
            // The title is picked by TipDok from the listed types. Any other type falls back to
            // the generic internal-document title.
            string naslov = d.TipDok switch { 2=>"ULAZ / PRIJEM ROBE IZ VLASTITOG OBJEKTA", 3=>"POVRAT ROBE OD KUPCA", 5=>"ULAZ ROBE IZ PROIZVODNJE", 6=>"ULAZ ROBE IZ VLASTITOG OBJEKTA ISTOG TIPA", 7=>"ULAZ ROBE IZ MATERIJALNOG SKLADIŠTA", 53 => "POVRAT ROBE DOBAVLJAČU", 56 => "POVRAT GOTOVIH PROIZVODA U GP SKLADIŠTE", _=>"INTERNI ROBNI DOKUMENT" };

            var head=new Table{Margin=new Thickness(0,0,0,7),CellSpacing=0};
            head.Columns.Add(new TableColumn{Width=new GridLength(55,GridUnitType.Star)});
            head.Columns.Add(new TableColumn{Width=new GridLength(45,GridUnitType.Star)});
            var hg=new TableRowGroup(); var hr=new TableRow();
            // At most eight non-blank firm lines, followed by the object and date lines, which are
            // always present.
            string firmaTxt=string.Join("\n",firma.Where(x=>!string.IsNullOrWhiteSpace(x)).Take(8));
            firmaTxt+=$"\nObjekat: {d.TipObj}{d.SifObj} - {nazivObjekta}";
            firmaTxt+=$"\nDatum: {d.Datum:dd.MM.yyyy}";
            // The partner column shows a dash without a partner. BrFak and Opis add the link and
            // description lines only when non-blank.
            string partnerTxt=partner==null?"Partner / izvor / odredište: —":$"Partner / izvor / odredište: {partner.Tip}{partner.Sifra} - {partner.Naziv}";
            if(partner!=null && !string.IsNullOrWhiteSpace(partner.Adresa))partnerTxt+="\n"+partner.Adresa;
            if(!string.IsNullOrWhiteSpace(d.BrFak))partnerTxt+="\nVeza / dokument: "+d.BrFak;
            if(!string.IsNullOrWhiteSpace(d.Opis))partnerTxt+="\nOpis: "+d.Opis;
            // Trim drops the leading newline left when no firm lines exist. The partner column is
            // printed bold.
            hr.Cells.Add(C0(firmaTxt.Trim(),false,8.3)); hr.Cells.Add(C0(partnerTxt.Trim(),true,8.3));
            hg.Rows.Add(hr); head.RowGroups.Add(hg); doc.Blocks.Add(head);

            doc.Blocks.Add(new Paragraph(new Run($"{naslov}  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
            { FontSize=14.2, FontWeight=FontWeights.Bold, TextAlignment=TextAlignment.Center, Margin=new Thickness(0,2,0,9) });

            // Retail is detected ignoring case. It decides which price is shown and whether RUC
            // columns can appear.
            bool mp = string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase);
            // `is 2 or 5 or 6 or 7` is one pattern on TipDok. RUC columns are therefore added only
            // for retail objects with those four types, never for returns or unlisted types.
            bool stampaRuc = mp && d.TipDok is 2 or 5 or 6 or 7;
            // Sum of the rounded RUC row amounts, used only when RUC columns are printed.
            double rucIznos = 0;
            var t=new Table{CellSpacing=0}; t.Margin=new Thickness(0,0,0,5);
            // Eleven base widths summing to 100 parts, in the order of the header texts below.
            double[] widths=new[]{3,6,10,25,4.5,7,8,10,7,9,10.5};
            foreach(double w in widths)t.Columns.Add(new TableColumn{Width=new GridLength(w,GridUnitType.Star)});
            // The price header reads with VAT for retail objects and without VAT otherwise,
            // matching the price chosen per row.
            string[] headers=new[]{"Rbr","Šifra","Barkod","Naziv robe","JMJ","Količina","Nabavna cijena","Nabavna vrijednost","PDV %",mp?"Cijena sa PDV-om":"Cijena bez PDV-a","Vrijednost"};
            // With RUC, three header texts and three columns of 8 star parts are appended, giving
            // fourteen columns.
            if(stampaRuc)
            {
                headers=headers.Concat(new[]{"Prodajna cijena bez PDV / JM","RUC / JM","RUC iznos KM"}).ToArray();
                // Širine kolona se zatim normalizuju prema širini stranice.
                for(int i=0;i<3;i++)t.Columns.Add(new TableColumn{Width=new GridLength(8,GridUnitType.Star)});
            }
            // The fourteen widths are then replaced by absolute ones. Each column gets available
            // times its part divided by 124 (100 + 24), so the name column takes 25/124 of the
            // printable width.
            if(stampaRuc)
            {
                double[] scaledWidths=widths.Concat(new[]{8d,8d,8d}).ToArray();
                // The printable width is the page width minus the left and right padding set at
                // the top of this method.
                double available=doc.PageWidth-doc.PagePadding.Left-doc.PagePadding.Right;
                for(int i=0;i<scaledWidths.Length;i++)
                    t.Columns[i].Width=new GridLength(available*scaledWidths[i]/scaledWidths.Sum());
            }
            var tg=new TableRowGroup(); var head2=new TableRow{Background=Brushes.Gainsboro};
            foreach(var h in headers)head2.Cells.Add(C(h,true,6.9,TextAlignment.Center,Brushes.Gainsboro));
            tg.Rows.Add(head2);

            double sumK=0,sumNab=0,sum=0;int i2=0;
            foreach(var p in d.Stavke)
            {
                // Prodajna cijena se štampa sa PDV-om samo u MP obrascima.
                // U VP obrascima ostaje izlazna bazna cijena bez PDV-a.
                double cijena=mp ? p.Cijena : p.CijenaBezPdv;
                // A zero price falls back to Nc, so that row's value column then repeats its
                // purchase value.
                if(Math.Abs(cijena)<1e-7)cijena=p.Nc;
                // sumK adds raw quantities, while the value totals add the rounded row amounts so
                // they match the printed columns.
                double nabV=Math.Round(p.Kolicina*p.Nc,2);
                double vrijednost=Math.Round(p.Kolicina*cijena,2);
                sumK+=p.Kolicina; sumNab+=nabV; sum+=vrijednost;
                // Rows alternate shading: even ordinals WhiteSmoke, odd white. The row Background
                // shows through because C leaves cell backgrounds transparent.
                var r=new TableRow(); r.Background=(++i2)%2==0?Brushes.WhiteSmoke:Brushes.White;
                r.Cells.Add(C(p.Rbr.ToString(),size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(p.SifRob.ToString(),size:7.4,align:TextAlignment.Center));
                // A null barcode prints as an empty cell.
                r.Cells.Add(C(p.BarKod??"",size:6.8,align:TextAlignment.Center));
                r.Cells.Add(C(p.NazivRobe,size:7.4,align:TextAlignment.Left));
                r.Cells.Add(C(p.Jmj,size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(N(p.Kolicina,3),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(p.Nc,4),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(nabV,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(p.PdvProc,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(cijena,4),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(vrijednost,2),bold:true,size:7.4,align:TextAlignment.Right));
                if(stampaRuc){
                    // p.Cijena MP obrasca je MPC sa PDV-om.
                    double pv = p.PdvProc>0 ? p.Cijena/(1+p.PdvProc/100.0) : p.Cijena;
                    double per = pv - p.Nc;
                    double v = Math.Round(per*p.Kolicina,2); rucIznos+=v;
                    r.Cells.Add(C(N(pv,4),size:7.4,align:TextAlignment.Right));
                    r.Cells.Add(C(N(per,4),size:7.4,align:TextAlignment.Right));
                    r.Cells.Add(C(N(v,2),size:7.4,align:TextAlignment.Right));
                }
                tg.Rows.Add(r);
            }
            var tot=new TableRow{Background=Brushes.Gainsboro,FontWeight=FontWeights.Bold};
            // The eleven base totals cells. The value column sums prices taken from the MP or VP
            // branch, including Nc fallbacks.
            foreach(var s in new[]{"","","","SVEGA","",N(sumK,3),"",N(sumNab,2),"","",N(sum,2)})tot.Cells.Add(C(s,bold:true,size:7,align:TextAlignment.Right,bg:Brushes.Gainsboro));
            // The three extra totals cells are added only when the RUC columns exist, so the row
            // always has as many cells as the table has columns.
            if(stampaRuc)foreach(var s in new[]{"","",N(rucIznos,2)})tot.Cells.Add(C(s,bold:true,size:7,align:TextAlignment.Right,bg:Brushes.Gainsboro));
            tg.Rows.Add(tot); t.RowGroups.Add(tg); doc.Blocks.Add(t);

            // The note is printed only when non-blank, between the table and the signature block.
            if(!string.IsNullOrWhiteSpace(d.Napomena))doc.Blocks.Add(new Paragraph(new Run("Napomena: "+d.Napomena)){Margin=new Thickness(0,8,0,0)});
            Potpis(doc); return doc;
        }

        /// <summary>Interni obrazac za prenos / relokaciju robe između objekata.</summary>
        public static FlowDocument Prenos(RobniDokument d, string nazivIzvornogObjekta,
                                          IReadOnlyList<string> firma, Komitent? odredisniObjekat)
        {
            // Transfer form on a landscape page with slightly wider padding than the other forms.
            var doc = Stampanje.NoviDokument(landscape:true); doc.FontSize=9;
            doc.PagePadding=new Thickness(26,24,26,28);
            // The title is picked by TipDok. Types other than 51, 54 and 55 get the generic
            // transfer title.
            string naslov=d.TipDok switch{51=>"PRENOS ROBE U VLASTITI OBJEKAT",54=>"PRENOS ROBE U VLASTITI OBJEKAT ISTOG TIPA",55=>"RELOKACIJA ROBE",_=>"PRENOS ROBE"};
            doc.Blocks.Add(new Paragraph(new Run(naslov)){FontSize=15,FontWeight=FontWeights.Bold,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,0,0,3)});
            // The document key and date share one centered line under the title.
            doc.Blocks.Add(new Paragraph(new Run($"Broj dokumenta: {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}    Datum: {d.Datum:dd.MM.yyyy}"))
            {FontSize=9.5,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,0,0,10)});

            // A two-cell box built with C, so unlike the other headers its cells have borders and
            // a WhiteSmoke fill.
            var box=new Table{CellSpacing=0}; box.Margin=new Thickness(0,0,0,10);
            box.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});
            box.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});
            var bg=new TableRowGroup(); var br=new TableRow();
            // At most six firm lines, placed above the source object in the left cell and
            // separated by an empty line. They are omitted entirely when all are blank.
            string firmaTxt=string.Join("\n",firma.Where(x=>!string.IsNullOrWhiteSpace(x)).Take(6));
            string izTxt="IZ OBJEKTA\n"+$"{d.TipObj}{d.SifObj} - {nazivIzvornogObjekta}";
            if(!string.IsNullOrWhiteSpace(firmaTxt))izTxt=firmaTxt+"\n\n"+izTxt;
            // The destination shows a dash when null. Address and post/place lines are added only
            // when present, and TrimEnd removes only the trailing space.
            string uTxt= odredisniObjekat==null?"U OBJEKAT\n—":$"U OBJEKAT\n{odredisniObjekat.Tip}{odredisniObjekat.Sifra} - {odredisniObjekat.Naziv}";
            if(odredisniObjekat!=null && !string.IsNullOrWhiteSpace(odredisniObjekat.Adresa))uTxt+="\n"+odredisniObjekat.Adresa;
            if(odredisniObjekat!=null && (!string.IsNullOrWhiteSpace(odredisniObjekat.Posta)||!string.IsNullOrWhiteSpace(odredisniObjekat.Mjesto)))uTxt+="\n"+(odredisniObjekat.Posta+" "+odredisniObjekat.Mjesto).TrimEnd();
            br.Cells.Add(C(izTxt,false,8.5,TextAlignment.Left,Brushes.WhiteSmoke));
            br.Cells.Add(C(uTxt,false,8.5,TextAlignment.Left,Brushes.WhiteSmoke));
            bg.Rows.Add(br); box.RowGroups.Add(bg); doc.Blocks.Add(box);

            // Cijena se štampa po tipu izvornog objekta; kad se tip odredišta razlikuje,
            // oznaka kolone naglašava da je riječ o izlaznoj cijeni.
            bool izMp = string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase);
            // A null destination compares as not retail. The label change below also requires a
            // non-null destination, so a null one keeps the plain label.
            bool uPrva = string.Equals(odredisniObjekat?.Tip, "M", StringComparison.OrdinalIgnoreCase);
            // Example: a retail source with a wholesale destination prints "Izlazna MPC sa
            // PDV-om". Same-type transfers keep the plain label.
            string oznaka = izMp ? "MPC sa PDV-om" : "Prodajna cijena bez PDV-a";
            if (odredisniObjekat != null && izMp != uPrva)
                oznaka = izMp ? "Izlazna MPC sa PDV-om" : "Izlazna VP cijena bez PDV-a";
            var t=new Table{CellSpacing=0};
            // Eleven widths matching the eleven header texts, item cells and totals cells.
            foreach(double w in new[]{3,7,10,26,5,7,9,10,8,10,11}) t.Columns.Add(new TableColumn{Width=new GridLength(w,GridUnitType.Star)});
            string[] headers=new[]{"Rbr","Šifra","Barkod","Naziv robe","JMJ","Količina","Nabavna cijena","Nabavna vrijednost","PDV %",oznaka,"Vrijednost"};
            var tg=new TableRowGroup(); var h=new TableRow{Background=Brushes.WhiteSmoke};
            foreach(var s in headers)h.Cells.Add(C(s,true,7,TextAlignment.Center,Brushes.WhiteSmoke));
            tg.Rows.Add(h);
            foreach(var p in d.Stavke)
            {
                // The price follows the source type: Cijena for retail, CijenaBezPdv otherwise.
                // Here a zero price is printed as zero; there is no fallback to Nc.
                double cijena=izMp ? p.Cijena : p.CijenaBezPdv;
                double vrijednost=Math.Round(p.Kolicina*cijena,2);
                var r=new TableRow();
                r.Cells.Add(C(p.Rbr.ToString(),size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(p.SifRob.ToString(),size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(p.BarKod,size:6.8,align:TextAlignment.Center));
                r.Cells.Add(C(p.NazivRobe,size:7.4,align:TextAlignment.Left));
                r.Cells.Add(C(p.Jmj,size:7.4,align:TextAlignment.Center));
                r.Cells.Add(C(N(p.Kolicina,3),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(p.Nc,4),size:7.4,align:TextAlignment.Right));
                // Purchase value is printed as stored in NabavnaVrijednost, not computed from
                // Kolicina and Nc.
                r.Cells.Add(C(N(p.NabavnaVrijednost,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(p.PdvProc,2),size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(cijena,4),bold:true,size:7.4,align:TextAlignment.Right));
                r.Cells.Add(C(N(vrijednost,2),bold:true,size:7.4,align:TextAlignment.Right));
                tg.Rows.Add(r);
            }
            // Totals are recomputed from Stavke after the loop. prUk repeats the per-row rounding,
            // so it equals the sum of the printed value column.
            double uk=d.Stavke.Sum(x=>x.Kolicina); double nabUk=d.Stavke.Sum(x=>x.NabavnaVrijednost); double prUk=d.Stavke.Sum(x=>Math.Round(x.Kolicina*(izMp?x.Cijena:x.CijenaBezPdv),2));
            var tot=new TableRow{Background=Brushes.WhiteSmoke,FontWeight=FontWeights.Bold};
            foreach(var s in new[]{"","","","SVEGA","",N(uk,3),"",N(nabUk,2),"","",N(prUk,2)})tot.Cells.Add(C(s,bold:true,size:7,align:TextAlignment.Right,bg:Brushes.WhiteSmoke));
            tg.Rows.Add(tot); t.RowGroups.Add(tg); doc.Blocks.Add(t);

            // The summary line repeats quantity, purchase and sale totals right-aligned below the
            // table.
            var ukupno=new Paragraph{TextAlignment=TextAlignment.Right,Margin=new Thickness(0,10,0,0),FontSize=9.5};
            ukupno.Inlines.Add(new Run($"Ukupna količina: {uk:N3}    Nabavna vrijednost: {nabUk:N2} KM    Prodajna vrijednost: {prUk:N2} KM"){FontWeight=FontWeights.Bold});
            doc.Blocks.Add(ukupno);
            if(!string.IsNullOrWhiteSpace(d.Napomena))doc.Blocks.Add(new Paragraph(new Run("Napomena: "+d.Napomena)){Margin=new Thickness(0,9,0,0),FontSize=9});

            // predaja / prijem
            var sig=new Table{Margin=new Thickness(0,36,0,0)}; for(int i=0;i<3;i++)sig.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});
            // This form ends with its own three-column handover and receipt block with an M.P.
            // cell between, and returns without calling Potpis.
            var sg=new TableRowGroup(); var sr=new TableRow();
            sr.Cells.Add(C0("Predao\n\n_______________________",false,9,TextAlignment.Center));
            sr.Cells.Add(C0("M.P.",false,9,TextAlignment.Center));
            sr.Cells.Add(C0("Primio / odgovorno lice\n\n_______________________",false,9,TextAlignment.Center));
            sg.Rows.Add(sr); sig.RowGroups.Add(sg); doc.Blocks.Add(sig);
            return doc;
        }

        /// <summary>Višak ili otpis robe (otpis je vrsta dokumenta 52).</summary>
        public static FlowDocument VisakIliOtpis(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma)
        {
            // Type 52 is treated as a write-off. Every other type passed here is printed as a
            // surplus.
            bool otpis = d.TipDok == 52;
            // Wholesale is detected ignoring case. It matters only for surplus documents, where
            // the price is shown without VAT.
            bool veleprodaja = string.Equals(d.TipObj, "V", StringComparison.OrdinalIgnoreCase);
            string naslov = otpis ? "OTPIS ROBE" : "VIŠAK ROBE";
            var doc = Stampanje.NoviDokument(landscape: true); doc.FontSize = 9;
            doc.PagePadding = new Thickness(24, 20, 24, 26);

            var head = new Table { Margin = new Thickness(0, 0, 0, 7), CellSpacing = 0 };
            head.Columns.Add(new TableColumn { Width = new GridLength(58, GridUnitType.Star) });
            head.Columns.Add(new TableColumn { Width = new GridLength(42, GridUnitType.Star) });
            var hg = new TableRowGroup(); var hr = new TableRow();
            string firmaTxt = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8));
            string objTxt = $"Objekat: {d.TipObj}{d.SifObj} - {nazivObjekta}\n" +
                            $"Datum: {d.Datum:dd.MM.yyyy}\n" +
                            (string.IsNullOrWhiteSpace(d.Opis) ? "" : "Opis: " + d.Opis);
            hr.Cells.Add(C0(firmaTxt, false, 8.4));
            hr.Cells.Add(C0(objTxt.TrimEnd(), true, 8.4));
            hg.Rows.Add(hr); head.RowGroups.Add(hg);
            doc.Blocks.Add(head);
            doc.Blocks.Add(new Paragraph(new Run($"{naslov}  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
            { FontSize = 14.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 9) });

            var t = new Table { CellSpacing = 0 };
            t.Margin = new Thickness(0, 0, 0, 5);
            // Eleven widths matching the header array, the item cells and the totals cells.
            foreach (double w in new[] { 3, 6, 10, 23, 5, 7, 8, 9, 8, 9, 10 })
                t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            // Price and value headers depend on the case: write-off labels first, then wholesale
            // or retail surplus labels. The summary line below reuses ukHeader.
            string cigHeader = otpis ? "Otpisna cijena" : (veleprodaja ? "Cijena bez PDV-a" : "Cijena u objektu");
            string ukHeader = otpis ? "Vrijednost otpisa" : (veleprodaja ? "Vrijednost bez PDV-a" : "Vrijednost");
            var hdr = new[] { "Rbr", "Šifra", "Barkod", "Naziv robe", "JMJ", "PDV %", "Količina", "Nabavna cijena", cigHeader, "Nabavna vrijednost", ukHeader };
            var tg = new TableRowGroup();
            var hr2 = new TableRow { Background = Brushes.Gainsboro };
            foreach (var s in hdr) hr2.Cells.Add(C(s, bold: true, size: 6.9, align: TextAlignment.Center, bg: Brushes.Gainsboro));
            tg.Rows.Add(hr2);

            double sk = 0, sNab = 0, su = 0;
            foreach (var p in d.Stavke)
            {
                // As in PocetnoStanje, a practically zero Cijena is replaced by a positive
                // DuzCijena, and otherwise left at zero.
                double bruto = p.Cijena;
                if (Math.Abs(bruto) < 1e-7 && p.DuzCijena > 0) bruto = p.DuzCijena;
                // Višak u veleprodaji se iskazuje bez PDV-a; ostalo po cijeni sa dokumenta.
                double cij = !otpis && veleprodaja && p.PdvProc > 0 ? bruto / (1 + p.PdvProc / 100.0) : bruto;
                // Example: a wholesale surplus with Cijena 11.70 at 17 % is valued at 10.00 per
                // unit, while a write-off keeps 11.70. Both amounts are rounded to two decimals
                // per row.
                double nab = Math.Round(p.Kolicina * p.Nc, 2);
                double ukV = Math.Round(p.Kolicina * cij, 2);
                // The quantity total adds raw quantities. Value totals add the rounded row
                // amounts.
                sk += p.Kolicina; sNab += nab; su += ukV;
                var r = new TableRow();
                r.Cells.Add(C(p.Rbr.ToString(), size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(p.SifRob.ToString(), size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(p.BarKod, size: 6.8, align: TextAlignment.Center));
                r.Cells.Add(C(p.NazivRobe, size: 7.4));
                r.Cells.Add(C(p.Jmj, size: 7.4, align: TextAlignment.Center));
                r.Cells.Add(C(N(p.PdvProc, 2), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(p.Kolicina, 3), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(p.Nc, 4), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(cij, 4), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(nab, 2), size: 7.4, align: TextAlignment.Right));
                r.Cells.Add(C(N(ukV, 2), bold: true, size: 7.4, align: TextAlignment.Right));
                tg.Rows.Add(r);
            }
            var tot = new TableRow { Background = Brushes.WhiteSmoke, FontWeight = FontWeights.Bold };
            // Eleven totals cells. Quantity, purchase value and the case-dependent value are
            // filled.
            foreach (var s in new[] { "", "", "", "SVEGA", "", "", N(sk, 3), "", "", N(sNab, 2), N(su, 2) })
                tot.Cells.Add(C(s, bold: true, size: 7, align: TextAlignment.Right, bg: Brushes.WhiteSmoke));
            tg.Rows.Add(tot);
            t.RowGroups.Add(tg);
            doc.Blocks.Add(t);

            // The summary line uses the same ukHeader text as the last column, so its label
            // changes between write-off and surplus.
            doc.Blocks.Add(new Paragraph(new Run($"Ukupna količina: {sk:N3}    Nabavna vrijednost: {sNab:N2} KM    {ukHeader}: {su:N2} KM"))
            { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 5, 0, 0) });
            if (!string.IsNullOrWhiteSpace(d.Napomena))
                doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 8, 0, 0), FontSize = 9 });
            Potpis(doc);
            return doc;
        }

        // ---- potpis ---------------------------------------------------
        private static void Potpis(FlowDocument doc)
        {
            // Appends a three-column signature block 42 units below the previous block: an empty
            // left cell, M.P. centered, and the responsible-person line on the right. Callers add
            // it as their last block.
            var t = new Table { Margin = new Thickness(0, 42, 0, 0) };
            for (int i = 0; i < 3; i++) t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var g = new TableRowGroup(); var r = new TableRow();
            r.Cells.Add(C0("", size: 10));
            r.Cells.Add(C0("M.P.", size: 10, align: TextAlignment.Center));
            r.Cells.Add(C0("Odgovorno lice\n\n_______________________", size: 10, align: TextAlignment.Center));
            g.Rows.Add(r); t.RowGroups.Add(g);
            doc.Blocks.Add(t);
        }
    }
}
