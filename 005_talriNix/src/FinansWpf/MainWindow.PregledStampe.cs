/*
 * Builds the print-preview FlowDocument for the current document `_dok` and stores the receipt
 * print style. `KreirajPregledStampe` syncs the header, sizes the page by document type, adds the
 * header, and then picks one body layout by `TipDok`. Each body layout defines its columns as
 * header, width and row selector, adds one table over `_dok.Stavke`, and ends with a totals line
 * built from sums over the same items. The style menu handlers save `RacunStil` and then re-read
 * it, so the check marks show what was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds a VAT breakdown with one row per distinct `PdvProc` in ascending order and a bold
        /// "Uk:" total row. Net amounts sum each line's `Kolicina*CijenaBezPdv` rounded to 2
        /// decimals, so they match per-line rounded bases rather than a rounded grand product. With
        /// no items, only the header and a zero total row appear.
        /// </summary>
        private void DodajPdvSpecifikaciju(FlowDocument doc)
        {
            doc.Blocks.Add(new Paragraph(new Run("Specifikacija PDV-a:")) { FontWeight=FontWeights.Bold, Margin=new Thickness(0,6,0,3), FontSize=8.5 });
            // Four fixed widths, one for each header cell added below; the header and row arrays
            // must stay in step with this list.
            var t=new Table{CellSpacing=0,Margin=new Thickness(0,0,0,4)}; foreach(var w in new[]{55,95,85,100})t.Columns.Add(new TableColumn{Width=new GridLength(w)});
            var rg=new TableRowGroup();t.RowGroups.Add(rg);var hr=new TableRow();rg.Rows.Add(hr);
            foreach(var h in new[]{"PDV %","VRIJEDNOST BEZ PDV-a","PDV IZNOS","VRIJEDNOST SA PDV-om"})hr.Cells.Add(TxtCell(h,true,TextAlignment.Center,7));
            foreach(var g in _dok.Stavke.GroupBy(x=>x.PdvProc).OrderBy(x=>x.Key)){
                var bez=g.Sum(x=>Math.Round(x.Kolicina*x.CijenaBezPdv,2));var pdv=g.Sum(x=>x.PdvIznos);var sa=g.Sum(x=>x.Vrijednost);
                var r=new TableRow();rg.Rows.Add(r);foreach(var v in new[]{N(g.Key,1)+"%",N(bez,2),N(pdv,2),N(sa,2)})r.Cells.Add(TxtCell(v,false,TextAlignment.Right,7.5));
            }
            var total=new TableRow();rg.Rows.Add(total);var tbez=_dok.Stavke.Sum(x=>Math.Round(x.Kolicina*x.CijenaBezPdv,2));var tpdv=_dok.Stavke.Sum(x=>x.PdvIznos);var tsa=_dok.Stavke.Sum(x=>x.Vrijednost);
            foreach(var v in new[]{"Uk:",N(tbez,2),N(tpdv,2),N(tsa,2)})total.Cells.Add(TxtCell(v,true,TextAlignment.Right,7.5));
            doc.Blocks.Add(t);
        }

        /// <summary>
        /// Handles both returns. With `dobavljac` false it prints the item's stored net, VAT and
        /// value fields. With `dobavljac` true it derives everything from `Fc`, treated as
        /// VAT-inclusive when `_dok.Pdv` is set and the rate is above zero. Example: Fc 11.70, 17 %
        /// and quantity 2 give a net of 10.0000 and VAT of 2*(11.70-10.00)=3.40. When `_dok.Pdv` is
        /// off, or the rate is 0, net equals Fc and VAT is 0.
        /// </summary>
        private void DodajPovratKupcaIliDobavljaca(FlowDocument doc,bool dobavljac)
        {
            var cols=new List<PrintColumn>{
                new("Rbr",32,s=>s.Rbr.ToString()),
                new("Naziv robe",190,s=>s.NazivRobe),
                new("Šifra / kod robe",105,s=>$"{s.SifRob}  {s.BarKod}"),
                new("JMJ",40,s=>s.Jmj),
                new("Povratna količina",78,s=>N(s.Kolicina,3)),
                new("Cij. bez PDV",82,s=>N(dobavljac?(s.PdvProc>0 && _dok.Pdv ? s.Fc/(1+s.PdvProc/100):s.Fc):s.CijenaBezPdv,4)),
                new("PDV %",52,s=>N(s.PdvProc,1)),
                new("PDV iznos",72,s=>N(dobavljac?Math.Round(s.Kolicina*((_dok.Pdv? s.Fc:0)-(s.PdvProc>0 && _dok.Pdv? s.Fc/(1+s.PdvProc/100):(_dok.Pdv?s.Fc:0))),2):s.PdvIznos,2)),
                new("Cijena sa PDV",82,s=>N(dobavljac?s.Fc:s.Cijena,4)),
                new("Iznos",82,s=>N(dobavljac?Math.Round(s.Kolicina*s.Fc,2):s.Vrijednost,2)),
            };
            doc.Blocks.Add(KreirajTabelu(cols,_dok.Stavke));
            // Same per-line net as the "Cij. bez PDV" column, rounded per line before summing.
            var bez = _dok.Stavke.Sum(s=>dobavljac? Math.Round(s.Kolicina*(s.PdvProc>0 && _dok.Pdv?s.Fc/(1+s.PdvProc/100):s.Fc),2) : Math.Round(s.Kolicina*s.CijenaBezPdv,2));
            // Supplier VAT is the rounded gross minus the rounded net per line, so bez+pdv adds up
            // to the sum of the rounded `Kolicina*Fc` amounts.
            var pdv = _dok.Stavke.Sum(s=>dobavljac? Math.Round(s.Kolicina*s.Fc,2)-Math.Round(s.Kolicina*(s.PdvProc>0 && _dok.Pdv?s.Fc/(1+s.PdvProc/100):s.Fc),2) : s.PdvIznos);
            // The total with VAT is bez+pdv and is not summed separately from `Vrijednost`.
            DodajUkupno(doc,$"UKUPNO bez PDV: {bez:N2}    PDV: {pdv:N2}    UKUPNO sa PDV: {(bez+pdv):N2}");
        }

        /// <summary>
        /// Transfer, write-off and relocation layout: purchase price, in-store price, margin and
        /// value per line, with totals for purchase value, margin and value.
        /// </summary>
        private void DodajPrenosOtpisRelokaciju(FlowDocument doc)
        {
            var cols=new List<PrintColumn>{
                new("Rbr",30,s=>s.Rbr.ToString()),
                new("Naziv robe",175,s=>s.NazivRobe),
                new("Šifra / barkod",100,s=>$"{s.SifRob}  {s.BarKod}"),
                new("JMJ",38,s=>s.Jmj),
                new("Količina",65,s=>N(s.Kolicina,3)),
                new("Nabavna cijena",78,s=>N(s.Nc,4)),
                new("Cij. u objektu",78,s=>N(s.DuzCijena>0?s.DuzCijena:s.Cijena,4)),
                new("RUC",62,s=>N(s.RucPoJmj,4)),
                new("PDV %",50,s=>N(s.PdvProc,2)),
                new("Cijena",72,s=>N(s.Cijena,4)),
                new("Vrijednost",82,s=>N(s.Vrijednost,2)),
            };
            doc.Blocks.Add(KreirajTabelu(cols,_dok.Stavke));
            DodajUkupno(doc,$"Nabavna vrijednost: {_dok.Stavke.Sum(x=>x.NabavnaVrijednost):N2}    RUC: {_dok.Stavke.Sum(x=>x.RucIznos):N2}    VRIJEDNOST: {_dok.Stavke.Sum(x=>x.Vrijednost):N2}");
        }

        /// <summary>
        /// Opening-balance layout lists both per-unit and per-line purchase, margin, VAT and value,
        /// and totals the four line amounts.
        /// </summary>
        private void DodajPocetnoStanje(FlowDocument doc)
        {
            var cols=new List<PrintColumn>{
                new("Rbr",30,s=>s.Rbr.ToString()),
                new("Šifra",50,s=>s.SifRob.ToString()),
                new("Naziv robe",180,s=>s.NazivRobe),
                new("JMJ",36,s=>s.Jmj),
                new("PDV %",48,s=>N(s.PdvProc,2)),
                new("Količina",65,s=>N(s.Kolicina,3)),
                new("Nabavna cijena",75,s=>N(s.Nc,4)),
                new("RUC",65,s=>N(s.RucPoJmj,4)),
                new("PDV/jmj",58,s=>N(s.PdvPoJmj,4)),
                new("Cijena",70,s=>N(s.Cijena,4)),
                new("Nabavni iznos",78,s=>N(s.NabavnaVrijednost,2)),
                new("RUC iznos",70,s=>N(s.RucIznos,2)),
                new("PDV iznos",70,s=>N(s.PdvIznos,2)),
                new("Vrijednost",82,s=>N(s.Vrijednost,2)),
            };
            doc.Blocks.Add(KreirajTabelu(cols,_dok.Stavke));
            DodajUkupno(doc,$"Nabavno: {_dok.Stavke.Sum(x=>x.NabavnaVrijednost):N2}    RUC: {_dok.Stavke.Sum(x=>x.RucIznos):N2}    PDV: {_dok.Stavke.Sum(x=>x.PdvIznos):N2}    VRIJEDNOST: {_dok.Stavke.Sum(x=>x.Vrijednost):N2}");
        }
        private void DodajRacun(FlowDocument doc)
        {
            List<PrintColumn> cols;
            // The wider discount layout is used when any line has a non-zero `Rabat` or a
            // `DuzCijena` above `Cijena`; the 0.0001 margins keep float noise from switching
            // layouts.
            bool imaRabat=_dok.Stavke.Any(s=>System.Math.Abs(s.Rabat)>0.0001 || (s.DuzCijena>0.0001 && s.DuzCijena>s.Cijena+0.0001));
            if(imaRabat) {
                cols=new(){
                new("Rbr",30,s=>s.Rbr.ToString()),
                new("Naziv robe",170,s=>s.NazivRobe),
                new("Šifra / kod robe",100,s=>$"{s.SifRob}  {s.BarKod}"),
                new("JMJ",36,s=>s.Jmj),
                new("Količina",62,s=>N(s.Kolicina,3)),
                new("Cijena bez PDV",75,s=>N((s.DuzCijena>0?s.DuzCijena:s.Cijena)/(1+s.PdvProc/100),4)),
                new("Rabat %",52,s=>N(s.Rabat,2)),
                new("Cijena poslije rabata",82,s=>N(s.CijenaBezPdv,4)),
                new("PDV %",48,s=>N(s.PdvProc,2)),
                new("PDV iznos",68,s=>N(s.PdvIznos,2)),
                new("Prodajna cijena",78,s=>N(s.Cijena,4)),
                new("Vrijednost",82,s=>N(s.Vrijednost,2)),
            }; } else {
                cols=new(){
                new("Rbr",30,s=>s.Rbr.ToString()),
                new("Šifra",50,s=>s.SifRob.ToString()),
                new("Naziv robe",180,s=>s.NazivRobe),
                new("JMJ",36,s=>s.Jmj),
                new("Količina",62,s=>N(s.Kolicina,3)),
                new("Cijena bez PDV",78,s=>N(s.CijenaBezPdv,4)),
                new("Iznos bez PDV",82,s=>N(Math.Round(s.Kolicina*s.CijenaBezPdv,2),2)),
                new("PDV %",48,s=>N(s.PdvProc,2)),
                new("PDV iznos",70,s=>N(s.PdvIznos,2)),
                new("Rabat %",50,s=>N(s.Rabat,2)),
                new("Prodajna vrijednost",88,s=>N(s.Vrijednost,2)),
            }; }
            doc.Blocks.Add(KreirajTabelu(cols,_dok.Stavke));
            var osn=_dok.Stavke.Sum(s=>Math.Round(s.Kolicina*s.CijenaBezPdv,2));
            var pdv=_dok.Stavke.Sum(s=>s.PdvIznos);
            var uk=_dok.Stavke.Sum(s=>s.Vrijednost);
            DodajUkupno(doc,$"Osnovica: {osn:N2}    PDV: {pdv:N2}    UKUPNO ZA UPLATU: {uk:N2}");
        }
        /// <summary>
        /// `SyncHeader` runs first so the header and the body read current values from `_dok`.
        /// </summary>
        private FlowDocument KreirajPregledStampe()
        {
            SyncHeader();
            // These types get a 1120-wide page for their wider tables; all others use 820. An
            // infinite `ColumnWidth` with zero gap keeps the content in a single column.
            bool wide = _dok.TipDok is 0 or 1 or 2 or 4 or 5 or 6 or 21;
            var doc = new FlowDocument { FontFamily=new FontFamily("Consolas"), FontSize=8.5, PagePadding=new Thickness(24), ColumnGap=0, ColumnWidth=double.PositiveInfinity, PageWidth=wide?1120:820 };
            DodajZaglavlje(doc);
            switch(_dok.TipDok){
                case 0: DodajPocetnoStanje(doc); break;
                case 1: case 21: DodajKalkulaciju(doc); break;
                case 3: DodajPovratKupcaIliDobavljaca(doc,false); break;
                case 53: DodajPovratKupcaIliDobavljaca(doc,true); break;
                case 51: case 52: case 54: case 55: case 56: DodajPrenosOtpisRelokaciju(doc); break;
                case 101: case 102: case 103: case 110: case 111: case 122: case 132: DodajRacun(doc); break;
                // Any type not listed above, 2 among them, falls back to the calculation layout.
                default: DodajKalkulaciju(doc); break;
            }
            // The note paragraph is added only when `Napomena` has visible text.
            if(!string.IsNullOrWhiteSpace(_dok.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: "+_dok.Napomena)) { Margin=new Thickness(0,8,0,0)});
            doc.Blocks.Add(new Paragraph(new Run("Odgovorno lice,                         Kontrolisao,                         Primio,")){Margin=new Thickness(0,20,0,0)});
            return doc;
        }

        /// <summary>
        /// Any stored value other than "classic", compared case-insensitively and including null or
        /// empty, checks the modern item, so exactly one of the two items is checked.
        /// </summary>
        private void OsvjeziStilStampeMeni()
        {
            var stil = FinansWpf.Services.PrintStyleSettings.Load().RacunStil;
            miStilModerni.IsChecked = !string.Equals(stil, "classic", StringComparison.OrdinalIgnoreCase);
            miStilKlasicni.IsChecked = !miStilModerni.IsChecked;
        }

        private void MeniStilModerni_Click(object sender, RoutedEventArgs e)
        {
            // Loads the settings, changes only the style, saves them, and then refreshes the menu
            // from the saved settings.
            var s = FinansWpf.Services.PrintStyleSettings.Load(); s.RacunStil = "modern"; s.Save(); OsvjeziStilStampeMeni();
        }

        private void MeniStilKlasicni_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the modern handler, storing "classic".
            var s = FinansWpf.Services.PrintStyleSettings.Load(); s.RacunStil = "classic"; s.Save(); OsvjeziStilStampeMeni();
        }
    }
}
