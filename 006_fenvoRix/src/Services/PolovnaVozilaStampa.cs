/*
 * Renders a one-line used-vehicle document as a WPF FlowDocument in one of two modes. When TipDok
 * is 1 it is a purchase calculation (KALKULACIJA) with cost columns and an internal planned-tax
 * table; otherwise it is a sales invoice, titled as a reversal when the description starts with
 * the storno prefix. Napravi stacks blocks from top to bottom: optional top letterhead, header,
 * party and date box, item table, total bar, mode-specific section, signature row and optional
 * bottom letterhead. Every amount comes from PolovnaVozilaObracun.Izracunaj for the vehicle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services
{
    public static class PolovnaVozilaStampa
    {
        /// <summary>
        /// These static brushes are shared by every document: Ink is the default text colour and
        /// the fill of the dark total bar, Soft is the light panel fill, and Line is the cell rule
        /// colour.
        /// </summary>
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(24, 48, 69));
        private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(213, 222, 231));

        /// <summary>
        /// Each cell holds one zero-margin paragraph and has only a thin bottom rule. A null bg
        /// becomes transparent and a null fg falls back to Ink.
        /// </summary>
        private static TableCell C(string text, bool bold = false, double size = 9, TextAlignment align = TextAlignment.Left, Brush bg = null, Brush fg = null)
        {
            var p = new Paragraph(new Run(text)) { Margin = new Thickness(0), FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextAlignment = align, Foreground = fg ?? Ink };
            return new TableCell(p) { Padding = new Thickness(6, 7, 6, 7), BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, .6), Background = bg ?? Brushes.Transparent };
        }
        /// <summary>
        /// Columns use star widths, so only their ratios matter: T(1,1) gives two halves and T(3,2)
        /// gives 60% and 40%. The single row group is created here because Row always writes into
        /// RowGroups[0].
        /// </summary>
        private static Table T(params double[] widths)
        {
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
            foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            t.RowGroups.Add(new TableRowGroup());
            return t;
        }
        private static void Row(Table t, params TableCell[] cells)
        {
            var r = new TableRow();
            foreach (var c in cells) r.Cells.Add(c);
            t.RowGroups[0].Rows.Add(r);
        }
        /// <summary>
        /// A value counts as present only when it is non-blank and its trimmed text is not the
        /// literal "0", so an ID stored as "0" is hidden like a missing one.
        /// </summary>
        private static bool Present(string s) => !string.IsNullOrWhiteSpace(s) && s.Trim() != "0";
        /// <summary>
        /// Joins the present values, trimmed, with newlines. Nulls are skipped, so callers pass
        /// null to leave out an optional line.
        /// </summary>
        private static string Lines(params string[] lines) => string.Join("\n", lines.Where(Present).Select(x => x.Trim()));
        private static void P(FlowDocument doc, string text, bool bold = false, double size = 9)
            => doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 4, 0, 10), FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Ink });

        /// <summary>
        /// Adds the top or bottom letterhead image. It does nothing when there are no settings,
        /// when that position is disabled, or when its image bytes are null or empty.
        /// </summary>
        private static void Memorandum(FlowDocument doc, SharedCompanyPrintSettings s, bool bottom)
        {
            if (s is null) return;

            bool enabled = bottom ? s.KoristiMemorandumDolje : s.KoristiMemorandum;
            byte[] data = bottom ? s.MemorandumDolje : s.Memorandum;
            if (!enabled || data is not { Length: > 0 }) return;

            int l = bottom ? s.MemorandumDoljeMarginaL : s.MemorandumMarginaL;
            int r = bottom ? s.MemorandumDoljeMarginaR : s.MemorandumMarginaR;
            // The available width is the page width minus the page padding and the configured side
            // margins, with a floor of 100. For example, a 794-wide page with 38+38 padding and
            // margins of 20+20 gives 678.
            var image = SharedMemorandumLayout.CreateImage(
                data,
                bottom ? s.MemorandumDoljeNacin : s.MemorandumNacin,
                bottom ? s.MemorandumDoljeSirinaPct : s.MemorandumSirinaPct,
                bottom ? s.MemorandumDoljeVisina : s.MemorandumVisina,
                bottom ? s.MemorandumDoljeZadrziProporcije : s.MemorandumZadrziProporcije,
                Math.Max(100, doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - l - r));

            doc.Blocks.Add(new BlockUIContainer(image)
            {
                Margin = new Thickness(l, bottom ? 14 : 0, r, bottom ? 0 : 12)
            });
        }

        /// <summary>
        /// Throws InvalidOperationException when the document has no vehicle data or does not have
        /// exactly one line, because the table and the totals assume that single line.
        /// </summary>
        public static FlowDocument Napravi(RobniDokument d, IReadOnlyList<string> firma, Komitent partner, SharedCompanyPrintSettings? settings = null, string? nacinPlacanja = null, string? nazivArtikla = null)
        {
            var v = d.PolovnoVozilo ?? throw new InvalidOperationException("Nedostaju podaci vozila.");
            if (d.Stavke.Count != 1) throw new InvalidOperationException("Dokument vozila mora imati jednu stavku.");
            bool kalk = d.TipDok == 1;
            bool storno = d.Opis.StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase);
            var c = PolovnaVozilaObracun.Izracunaj(v);
            decimal kolicina = (decimal)d.Stavke[0].Kolicina;
            var doc = Stampanje.NoviDokument(false);
            doc.PagePadding = new Thickness(38, 28, 38, 30);
            doc.FontFamily = new FontFamily("Segoe UI");
            doc.FontSize = 9;

            Memorandum(doc, settings, false);

            var h = T(1, 1);
            // Company lines are filtered with Present and capped at seven, so blank or "0" entries
            // leave no gaps.
            var pr = C(string.Join("\n", firma.Where(Present).Take(7)), size: 9);
            pr.BorderThickness = new Thickness(0);
            pr.Padding = new Thickness(0, 2, 12, 8);

            // The cell is built through C to get its padding and background, then emptied so that
            // three differently styled paragraphs can replace the default one.
            var dn = C("", align: TextAlignment.Right);
            dn.Blocks.Clear();
            dn.BorderThickness = new Thickness(0);
            dn.Padding = new Thickness(0, 0, 0, 8);
            dn.Blocks.Add(new Paragraph(new Run(kalk ? "KALKULACIJA" : storno ? "STORNO RAČUNA" : "RAČUN"))
            {
                FontSize = 25,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            });
            dn.Blocks.Add(new Paragraph(new Run(kalk ? "OTKUP RABLJENOG VOZILA" : "PRODAJA RABLJENOG VOZILA"))
            {
                FontSize = 8,
                Foreground = Ink,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 3, 0, 5)
            });
            // The document number is built from the object type and code, then the document type
            // and number. For example, TipObj "M", SifObj 3, TipDok 1 and BrDok 25 give M3/1-25.
            dn.Blocks.Add(new Paragraph(new Run($"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            });
            Row(h, pr, dn); doc.Blocks.Add(h);

            if (!d.Knjizeno) P(doc, "RADNI DOKUMENT — NIJE KNJIŽEN", true);
            if (storno) P(doc, d.Opis, true);

            // Postal code and place share one line because the newline from Lines is turned into a
            // space. The ID and VAT lines appear only when present, and a null partner leaves only
            // the heading.
            string client = Lines(kalk ? "PRODAVAC / FIZIČKO LICE" : "KUPAC", partner?.Naziv, partner?.Adresa,
                Lines(partner?.Posta, partner?.Mjesto).Replace('\n', ' '),
                Present(partner?.IdBroj) ? "ID/JIB: " + partner!.IdBroj : null,
                Present(partner?.PdvBroj) ? "PDV broj: " + partner!.PdvBroj : null);
            // The due date is the document date plus the payment term, with a negative term
            // treated as 0. For example, RokPl -5 prints the document date as the due date and
            // "Rok plaćanja: 0 dana".
            string meta = Lines($"Datum dokumenta: {d.Datum:dd.MM.yyyy}", $"Objekat: {d.TipObj}{d.SifObj}",
                kalk ? "Ugovor o otkupu: " + v.BrojUgovora : $"Datum isporuke: {d.DopDat:dd.MM.yyyy}",
                kalk ? $"Datum otkupa: {v.DatumOtkupa:dd.MM.yyyy}" : $"Datum dospijeća: {d.Datum.AddDays(Math.Max(0, d.RokPl)):dd.MM.yyyy}",
                kalk ? null : $"Rok plaćanja: {Math.Max(0, d.RokPl)} dana", Present(nacinPlacanja) ? "Način plaćanja: " + nacinPlacanja : null);
            var parties = T(1, 1);
            Row(parties, C(client, size: 9.2, bg: Soft), C(meta, size: 9.2, bg: Soft));
            doc.Blocks.Add(parties);

            var lines = kalk
                ? T(4, 32, 5, 6, 13, 12, 13, 15)
                : T(4, 42, 6, 8, 20, 20);
            string[] heads = kalk
                ? new[] { "Rb", "Vozilo / VIN", "JM", "Količina", "Otkupna\ncijena KM", "Troškovi\nu NC KM", "Nabavna\ncijena KM", "Nabavna\nvrijednost KM" }
                : new[] { "Rb", "Vozilo / VIN", "JM", "Količina", "Jedinična\ncijena KM", "Ukupan\niznos KM" };
            Row(lines, heads.Select(x => C(x, true, 8, TextAlignment.Center, Soft)).ToArray());
            // The item name falls back in turn from the override, to the line's goods name, to the
            // vehicle name.
            string itemName = Present(nazivArtikla) ? nazivArtikla!.Trim() : d.Stavke[0].NazivRobe.Trim();
            if (!Present(itemName)) itemName = v.Naziv.Trim();
            // The make/model line is added only when it differs from the chosen item name,
            // ignoring case, so the same text is not printed twice.
            string itemDesc = Lines(
                itemName,
                Present(v.Naziv) && !string.Equals(itemName, v.Naziv.Trim(), StringComparison.OrdinalIgnoreCase) ? "Marka / model: " + v.Naziv.Trim() : null,
                "VIN / broj šasije: " + v.Vin,
                $"Šifra artikla: {v.SifRob}");
            var cells = new List<TableCell>
            {
                C("1", size: 9, align: TextAlignment.Center), C(itemDesc, true, 9), C("kom", size: 9, align: TextAlignment.Center),
                C(kolicina.ToString("0.###"), size: 9, align: TextAlignment.Right)
            };
            // The costs in NC are KnjigovodstvenaNc minus Otkup. For example, Otkup 10,000 with
            // KnjigovodstvenaNc 10,450 shows 450.00, and a quantity of 1 gives a value of
            // 10,450.00.
            var vals = kalk ? new[] { c.Otkup, c.KnjigovodstvenaNc - c.Otkup, c.KnjigovodstvenaNc, kolicina * c.KnjigovodstvenaNc }
                            : new[] { c.Naplata, kolicina * c.Naplata };
            cells.AddRange(vals.Select(x => C(x.ToString("N2"), size: 9, align: TextAlignment.Right)));
            Row(lines, cells.ToArray()); doc.Blocks.Add(lines);

            var total = T(3, 2); total.Margin = new Thickness(220, 2, 0, 14);
            Row(total, C(kalk ? "NABAVNA VRIJEDNOST" : "UKUPNO ZA PLAĆANJE", true, 10, TextAlignment.Right, Ink, Brushes.White), C((kolicina * (kalk ? c.KnjigovodstvenaNc : c.Naplata)).ToString("N2") + " KM", true, 15, TextAlignment.Right, Ink, Brushes.White));
            doc.Blocks.Add(total);

            if (kalk)
            {
                P(doc, "INTERNI PLANIRANI OBRAČUN PO VOZILU", true, 10);
                var calc = T(3, 2);
                // Shows the planned figures from the calculation, plus other costs taken directly
                // from the vehicle, as label and amount rows.
                foreach (var x in new[] { ("Planirana prodajna cijena nakon rabata", c.Naplata), ("Razlika prodajne i otkupne cijene", c.BrutoRazlika), ("Planirana poreska osnovica razlike", c.PoreskaOsnovica), ("Planirani PDV sadržan u razlici", c.Pdv), ("Ostali troškovi — informativno", v.OstaliTroskovi), ("Planirani rezultat nakon unesenih troškova", c.RezultatPoslijeTroskova) })
                    Row(calc, C(x.Item1, size: 8.5), C(x.Item2.ToString("N2") + " KM", true, 8.5, TextAlignment.Right));
                doc.Blocks.Add(calc);
                P(doc, "Otkup od neobveznika bez pretporeza. Prikazani PDV je interni planirani obračun; izlazna PDV obaveza nastaje pri prodaji.", size: 8.5);
            }
            else
            {
                // The legal note depends on whether the vehicle record marks the company as
                // VAT-registered.
                var legal = T(1); Row(legal, C(v.FirmaPdvObveznik ? "Primijenjen je poseban postupak oporezivanja korištene robe prema čl. 47. i 48. Zakona o PDV-u BiH. PDV nije posebno iskazan." : "Prodavac nije PDV obveznik. PDV nije obračunat.", size: 8.5, bg: Soft)); doc.Blocks.Add(legal);
                // Bank details print only when a giro account is set, and the bank name line is
                // dropped when it is blank.
                if (Present(settings?.ZiroRacun)) P(doc, Lines("Žiroračun: " + settings!.ZiroRacun, settings.Banka));
            }

            var sign = T(1, 1, 1); sign.Margin = new Thickness(0, 22, 0, 0);
            Row(sign, C("Sastavio / izdao\n\n______________________", size: 9, align: TextAlignment.Center), C("M.P.", size: 9, align: TextAlignment.Center), C("Primio / odgovorno lice\n\n______________________", size: 9, align: TextAlignment.Center));
            doc.Blocks.Add(sign);

            Memorandum(doc, settings, true);

            return doc;
        }
    }
}
