/*
 * Builds a printable WPF FlowDocument for a goods document and opens it in a print preview.
 * PregledAsync loads the company header lines and, where the document has a buyer, the partner. It
 * then picks a layout by TipDok: FinansObrasci forms for opening stock, calculation, surplus or
 * write-off, transfer and internal documents, ModerniRacunObrazac for invoice-like types, and the
 * local Genericki table for every other type. Invoice types also look up the saved payment method
 * and, for type 101 only, the fiscal status. Cell, Broj and NazivTipa are shared helpers for the
 * generic table and the window titles.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using talriNix.Shared.Fiscal;

namespace FinansWpf.Services;

/// <summary>
/// Centralni servis za pregled/štampu dokumenata.
/// </summary>
public static class DokumentStampanjeService
{
    public static async Task PregledAsync(Window owner,FinansRepository repo,RobniDokument dok,string nazivObjekta)
    {
        // An empty document is rejected before any database call is made.
        if(dok.Stavke.Count==0) throw new InvalidOperationException("Dokument nema stavki za štampu.");
        List<string> firma=await repo.DajFirmaLinijeAsync();

        Komitent? partner=null;
        // The partner is loaded only when FiscalPaymentMapping.HasBuyer accepts the document's
        // TipKom and KomitId; otherwise null goes to the forms that take a partner.
        if(FiscalPaymentMapping.HasBuyer(dok.TipKom,dok.KomitId))
            partner=await repo.DajKomitentaDetaljnoAsync(dok.TipKom,dok.KomitId);

        FlowDocument flow;
        bool portrait;
        string title;
        if(dok.TipDok==0)
        {
            flow=FinansObrasci.PocetnoStanje(dok,nazivObjekta,firma);
            portrait=true;
            title="Početno stanje robe — "+Broj(dok);
        }
        else if(dok.TipDok is 1 or 21)
        {
            flow=FinansObrasci.Kalkulacija(dok,nazivObjekta,firma,partner);
            portrait=true;
            // Objects of type "M" get the KCM form code and every other object type gets KCV.
            title=$"Obrazac {(dok.TipObj=="M"?"KCM":"KCV")} — {Broj(dok)}";
        }
        else if(dok.TipDok is 4 or 52)
        {
            flow=FinansObrasci.VisakIliOtpis(dok,nazivObjekta,firma);
            portrait=true;
            title=$"{NazivTipa(dok.TipDok)} — {Broj(dok)}";
        }
        else if(dok.TipDok is 51 or >= 54 and <= 55)
        {
            flow=FinansObrasci.Prenos(dok,nazivObjekta,firma,partner);
            portrait=true;
            title=$"Prenos robe — {Broj(dok)}";
        }
        else if(dok.TipDok is 2 or 3 or 5 or 6 or 7 or 53 or 56)
        {
            flow=FinansObrasci.InterniRobniDokument(dok,nazivObjekta,firma,partner);
            portrait=true;
            title=$"{NazivTipa(dok.TipDok)} — {Broj(dok)}";
        }
        else if(dok.TipDok is 101 or 102 or 103 or 110 or 111 or 122 or 132)
        {
            // The dash stays as the payment text if the lookup returns without throwing but Tring
            // maps nothing else.
            string paymentName = "—";
            try
            {
                var methodRepository=new FiskalizacijaRepository(RegistrySettings.Load().MainConnectionString);
                (_,string paymentCode)=await methodRepository.DajNacinUplateDokumentaAsync(dok.TipObj,dok.SifObj,dok.TipDok,dok.BrDok);
                paymentName=FiscalPaymentMapping.Tring(paymentCode);
            }
            catch(InvalidOperationException)
            {
                // Only InvalidOperationException is turned into this fixed text; any other
                // exception from the lookup propagates out of PregledAsync.
                paymentName="Nije sačuvan način plaćanja";
            }

            // The fiscal status is fetched only for type 101; the other invoice types pass null
            // for both the fiscal number and the status.
            FiskalniStatusDokumenta? fiskalnaKasaStatus=dok.TipDok==101
                ? await new FiskalizacijaService(RegistrySettings.Load().MainConnectionString).DajStatusAsync(dok)
                : null;

            flow=ModerniRacunObrazac.Napravi(
                dok,nazivObjekta,firma,partner,null,
                paymentName,
                fiskalnaKasaStatus?.FiskalniBroj,
                fiskalnaKasaStatus?.Status);
            // Invoice layouts are the only ones shown in landscape; every other branch uses
            // portrait.
            portrait=false;
            title=$"{NazivTipa(dok.TipDok)} — {Broj(dok)}";
        }
        else
        {
            flow=Genericki(dok,nazivObjekta,firma,partner);
            portrait=true;
            title=$"{NazivTipa(dok.TipDok)} — {Broj(dok)}";
        }

        Stampanje.Pregled(owner,flow,title,portrait);
    }

    private static FlowDocument Genericki(RobniDokument d,string objekat,IReadOnlyList<string> firma,Komitent? partner)
    {
        var flow=Stampanje.NoviDokument(true);
        flow.FontFamily=new FontFamily("Segoe UI");
        flow.FontSize=9;
        flow.PagePadding=new Thickness(24,20,24,26);

        var head=new Table{Margin=new Thickness(0,0,0,7),CellSpacing=0};
        head.Columns.Add(new TableColumn{Width=new GridLength(58,GridUnitType.Star)});
        head.Columns.Add(new TableColumn{Width=new GridLength(42,GridUnitType.Star)});
        var hrg=new TableRowGroup();var hr=new TableRow();
        // Blank company lines are dropped and at most eight are kept, so an empty list gives an
        // empty left cell.
        string firmText=string.Join("\n",firma.Where(x=>!string.IsNullOrWhiteSpace(x)).Take(8));
        string info=$"Objekat: {d.TipObj}{d.SifObj} - {objekat}\n"+
                    $"Dokument: {Broj(d)}\nDatum: {d.Datum:dd.MM.yyyy}";
        if(partner!=null) info+=$"\nKomitent / objekat: {partner.Tip}{partner.Sifra} - {partner.Naziv}";
        if(!string.IsNullOrWhiteSpace(d.Opis)) info+="\nOpis: "+d.Opis;
        hr.Cells.Add(Cell(firmText));
        hr.Cells.Add(Cell(info,true));
        // Cell adds a grey border and padding to every cell, so these two header cells have both
        // removed to make the header frameless.
        foreach(TableCell css in hr.Cells){css.BorderThickness=new Thickness(0);css.Padding=new Thickness(0);}       
        hrg.Rows.Add(hr);head.RowGroups.Add(hrg);flow.Blocks.Add(head);        

        flow.Blocks.Add(new Paragraph(new Run(NazivTipa(d.TipDok).ToUpperInvariant()))
        {TextAlignment=TextAlignment.Center,FontSize=15,FontWeight=FontWeights.Bold,Margin=new Thickness(0,2,0,9)});

        var t=new Table{CellSpacing=0,Margin=new Thickness(0,0,0,5)};
        // These eight star widths sum to 90 and must stay in step with the eight header labels and
        // the eight total-row values; for example, the item name column gets 31/90 of the width.
        foreach(double w in new[]{4,7,12,31,6,9,10,11})
            t.Columns.Add(new TableColumn{Width=new GridLength(w,GridUnitType.Star)});
        var rg=new TableRowGroup();t.RowGroups.Add(rg);
        var h=new TableRow{Background=Brushes.Gainsboro};
        foreach(string x in new[]{"R.br","Šifra","Barkod","Naziv robe","JMJ","Količina","Cijena","Iznos"})
            h.Cells.Add(Cell(x,true,TextAlignment.Center,Brushes.Gainsboro));
        rg.Rows.Add(h);
        double sumQ=0,sumA=0;int n=0;
        foreach(var r in d.Stavke)
        {
            // A price whose absolute value is at most 1e-7 counts as missing, and Nc is used
            // instead; for example, Cijena 0 with Nc 3.20 prints 3.2000.
            double cnd=Math.Abs(r.Cijena)>0.0000001 ? r.Cijena : r.Nc;
            // Each line is rounded to two decimals before it is added to the total, so three lines
            // of 3 × 1.111 show 3.33 each and a total of 9.99.
            double iznos=Math.Round(r.Kolicina*cnd,2);
            sumQ+=r.Kolicina;sumA+=iznos;
            // The counter is incremented before the test, so the first row is white and the second
            // is WhiteSmoke.
            var tr=new TableRow{Background=((++n)%2==0?Brushes.WhiteSmoke:Brushes.White)};
            tr.Cells.Add(Cell(r.Rbr.ToString(),false,TextAlignment.Center));
            tr.Cells.Add(Cell(r.SifRob.ToString(),false,TextAlignment.Center));
            tr.Cells.Add(Cell(r.BarKod??"",false,TextAlignment.Center));
            tr.Cells.Add(Cell(r.NazivRobe,false,TextAlignment.Left));
            tr.Cells.Add(Cell(r.Jmj,false,TextAlignment.Center));
            tr.Cells.Add(Cell(r.Kolicina.ToString("N3"),false,TextAlignment.Right));
            tr.Cells.Add(Cell(cnd.ToString("N4"),false,TextAlignment.Right));
            tr.Cells.Add(Cell(iznos.ToString("N2"),false,TextAlignment.Right));
            rg.Rows.Add(tr);
        }
        var total=new TableRow{Background=Brushes.Gainsboro};
        // Quantities are summed as plain numbers across all lines, whatever unit each line uses.
        foreach(string x in new[]{"","","","SVEGA","",sumQ.ToString("N3"),"",sumA.ToString("N2")})
            total.Cells.Add(Cell(x,true,TextAlignment.Right,Brushes.Gainsboro));
        rg.Rows.Add(total);
        flow.Blocks.Add(t);
        if(!string.IsNullOrWhiteSpace(d.Napomena))
            flow.Blocks.Add(new Paragraph(new Run("Napomena: "+d.Napomena)){Margin=new Thickness(0,8,0,0)});
        return flow;
    }

    /// <summary>
    /// Null text becomes an empty run, and the background defaults to transparent when none is
    /// given.
    /// </summary>
    private static TableCell Cell(string text,bool bold=false,TextAlignment align=TextAlignment.Left,Brush? bg=null)
        => new(new Paragraph(new Run(text??"")){Margin=new Thickness(3),FontWeight=bold?FontWeights.Bold:FontWeights.Normal,TextAlignment=align})
        {BorderBrush=Brushes.Gray,BorderThickness=new Thickness(0.4),Padding=new Thickness(2),Background=bg??Brushes.Transparent};

    /// <summary>
    /// For example, TipObj "M", SifObj 3, TipDok 1 and BrDok 42 give "M3-1-42".
    /// </summary>
    private static string Broj(RobniDokument d)=>$"{d.TipObj}{d.SifObj}-{d.TipDok}-{d.BrDok}";
    /// <summary>
    /// Types 101 and 103 share the same name, and any unlisted type falls back to "Dokument" plus
    /// its number, such as "Dokument 999".
    /// </summary>
    private static string NazivTipa(int t)=>t switch{0=>"Početno stanje",1=>"Kalkulacija",2=>"Ulaz/prenos",3=>"Povrat od kupca",
        4=>"Višak",5=>"Ulaz iz proizvodnje",6=>"Ulaz iz objekta",7=>"Ulaz iz materijalnog skladišta",21=>"Predkalkulacija",51=>"Prenos",
        52=>"Otpis",53=>"Povrat dobavljaču",54=>"Prenos isti tip",55=>"Relokacija",56=>"Povrat u proizvodnju",101=>"Račun",
        102=>"Predračun",103=>"Račun",110=>"Interni račun",111=>"Interna faktura",122=>"Ponuda",132=>"Narudžba",_=>$"Dokument {t}"};
}
