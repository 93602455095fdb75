/*
 * Computes supplier goods-invoice totals and appends a bold heading and one totals line to a
 * FlowDocument. Dodaj acts only for document types 1 and 21. It treats any cost whose
 * DokumentVrsta is "JCI", ignoring case, as the jci case, in which no VAT is added.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;
namespace FinansWpf.Services;
public sealed record UlaznaFakturaZbir(decimal Osnovica,decimal Pdv,decimal Ukupno);
public static class UlaznaFakturaIznosi
{
    public static UlaznaFakturaZbir Izracunaj(IEnumerable<(double Kolicina,double Fc,double PdvProc)> rows,bool dobavljacPdv,bool jci=false)
    {
        decimal osnovica=0,pdv=0;
        foreach(var r in rows){
            var pre=(decimal)r.Kolicina*(decimal)r.Fc;
            // Each row's net is rounded to 2 decimals, away from zero, before summing. VAT is
            // taken from the unrounded net and rounded per row. Example: 3 × 1.335 = 4.005, giving
            // 4.01 net, and 17% gives 0.68085, rounded to 0.68.
            osnovica+=Math.Round(pre,2,MidpointRounding.AwayFromZero);
            // Negative VAT rates count as zero.
            if(dobavljacPdv&&!jci)pdv+=Math.Round(pre*(decimal)Math.Max(0,r.PdvProc)/100,2,MidpointRounding.AwayFromZero);
        }
        return new UlaznaFakturaZbir(osnovica,pdv,osnovica+pdv);
    }
}
public static class UlaznaFakturaStampa
{
    public static void Dodaj(FlowDocument doc,RobniDokument d,IEnumerable<KalkulacijaTrosak> troskovi)
    {
        if(d.TipDok is not(1 or 21))return;
        // Comparing with true turns a null cost list into false.
        var jci=troskovi?.Any(x=>string.Equals(x.DokumentVrsta,"JCI",StringComparison.OrdinalIgnoreCase))==true;
        var z=UlaznaFakturaIznosi.Izracunaj(d.Stavke.Select(x=>(x.Kolicina,x.Fc,x.PdvProc)),d.Pdv,jci);
        doc.Blocks.Add(new Paragraph(new Run("FAKTURA DOBAVLJAČA — ROBA")){FontSize=10,FontWeight=FontWeights.Bold,Margin=new(0,10,0,3)});
        doc.Blocks.Add(new Paragraph(new Run($"Osnovica poslije rabata: {z.Osnovica:N2} KM    |    PDV dobavljača: {z.Pdv:N2} KM    |    Ukupno dobavljaču: {z.Ukupno:N2} KM")){FontSize=9,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,8),Foreground=Brushes.Black});
    }
}
