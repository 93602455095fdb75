/*
 * Builds a printable GP invoice from one of two table sets. If KPDokument holds a matching
 * document with partner type K or F, the header and lines come from KPDokument and
 * KPDokumentKartica, with a VAT rate per line. Otherwise they come from RobaDokument and
 * RobaKartica with document type 101. Both paths fill the same GpInvoice over one open connection,
 * and each reader is closed before the next command runs.
 */
using talriNix.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace talriNix.Services
{
    public sealed partial class ProductionService
    {
        public async Task<GpInvoice> GetGpInvoiceAsync(string tip, int sifObj, int brDok)
        {
            await using var cn = CreateConnection(); await cn.OpenAsync();
            // The company tuple supplies the issuer name, address, place and ID number, in that
            // order.
            var firma = await LoadCompanyAsync(cn, null);
            var h = new GpInvoice{BrDok=brDok,TipObjGp=tip,SifObjGp=sifObj,VrstaIzvora="GP",NazivSkladista=$"{tip}/{sifObj}",FirmaNaziv=firma.Item1,FirmaAdresa=firma.Item2,FirmaMjesto=firma.Item3,FirmaIdBroj=firma.Item4};
            // One or more K/F matches sends the call down the KPDokument path, which returns from
            // inside this block.
            await using(var chk=new SqlCommand("SELECT COUNT(*) FROM KPDokument WHERE TIPMAG=@t AND MAGID=@s AND BRDOK=@b AND TIPKOM IN('K','F')",cn)){chk.Parameters.AddWithValue("@t",tip);chk.Parameters.AddWithValue("@s",sifObj);chk.Parameters.AddWithValue("@b",brDok);if(Convert.ToInt32(await chk.ExecuteScalarAsync())>0)
            {
                // The payment term is the days from DATUM to POZDATUM, floored at zero. Dated 1
                // March and due 31 March gives 30; a due date before the document date gives 0.
                // The reader is scoped to this block, so it closes before the line query runs.
                await using(var cmd=new SqlCommand("SELECT D.DATUM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(K.NAZ5,''),ISNULL(K.PDVBROJ,''),ISNULL(D.NAPOMENA,''),CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END,ISNULL(D.PDV,0),D.POZDATUM FROM KPDokument D LEFT JOIN Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID WHERE D.TIPMAG=@t AND D.MAGID=@s AND D.BRDOK=@b",cn)){ cmd.Parameters.AddWithValue("@t",tip);cmd.Parameters.AddWithValue("@s",sifObj);cmd.Parameters.AddWithValue("@b",brDok);await using var r=await cmd.ExecuteReaderAsync();await r.ReadAsync();h.Datum=Convert.ToDateTime(r[0]);h.KupacSifra=Convert.ToInt32(r[1]);h.KupacNaziv=r[2]?.ToString()??"";h.KupacAdresa=r[3]?.ToString()??"";h.KupacJib=r[4]?.ToString()??"";h.Napomena=r[5]?.ToString()??"";h.FiskalniBroj=r[6]?.ToString()??"";var pdv=Convert.ToInt32(r[7]);h.RokPlacanja=Math.Max(0,(Convert.ToDateTime(r[8])-h.Datum).Days);h.NacinPlacanja="Virman";}
                // The item code is the KPOpis product code when one exists and the card's SIFROB
                // otherwise. The VAT rate is the tariff's PPP, or 0 when no tariff joins.
                await using(var cmd2=new SqlCommand("SELECT ISNULL(P.SIFPROIZV,K.SIFROB),ISNULL(P.NAZIV,''),ISNULL(P.JMJ,'KOM'),K.KOLICINA,ISNULL(K.NC,0),ISNULL(K.CIJENA,0),ISNULL(T.PPP,0) FROM KPDokumentKartica K LEFT JOIN KPOpis P ON P.SIFROB=K.SIFROB LEFT JOIN Tarife T ON T.SIFTAR=P.SIFTAR WHERE K.TIPMAG=@t AND K.MAGID=@s AND K.BRDOK=@b ORDER BY K.RBR",cn)){ cmd2.Parameters.AddWithValue("@t",tip);cmd2.Parameters.AddWithValue("@s",sifObj);cmd2.Parameters.AddWithValue("@b",brDok);await using var r2=await cmd2.ExecuteReaderAsync();while(await r2.ReadAsync()){h.Stavke.Add(new GpInvoiceLine{SifRob=Convert.ToInt32(r2[0]),Naziv=r2[1]?.ToString()??"",Jmj=r2[2]?.ToString()??"KOM",Kolicina=Convert.ToDecimal(r2[3]),Nc=Convert.ToDecimal(r2[4]),Cijena=Convert.ToDecimal(r2[5]),PdvStopa=Convert.ToDecimal(r2[6])});}}return h;
            }}
            // The partner is always looked up as type K here, and a missing ROKPL becomes a 15-day
            // term.
            await using(var cmd=new SqlCommand("SELECT D.DATUM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(K.NAZ5,''),ISNULL(K.PDVBROJ,''),ISNULL(D.ROKPL,15),ISNULL(D.NAPOMENA,''),CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END,ISNULL(D.PDV,0) FROM RobaDokument D LEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=D.KOMITID WHERE D.TIPOBJ=@t AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.BRDOK=@b",cn))
            {
                // Unlike the KPDokument path, a missing header row raises
                // InvalidOperationException.
                cmd.Parameters.AddWithValue("@t",tip);cmd.Parameters.AddWithValue("@s",sifObj);cmd.Parameters.AddWithValue("@b",brDok);await using var r=await cmd.ExecuteReaderAsync();if(!await r.ReadAsync())throw new InvalidOperationException("Faktura GP nije pronađena.");h.Datum=Convert.ToDateTime(r[0]);h.KupacSifra=Convert.ToInt32(r[1]);h.KupacNaziv=r[2]?.ToString()??"";h.KupacAdresa=r[3]?.ToString()??"";h.KupacJib=r[4]?.ToString()??"";h.RokPlacanja=Convert.ToInt32(r[5]);h.Napomena=r[6]?.ToString()??"";h.FiskalniBroj=r[7]?.ToString()??"";var pdv=Convert.ToInt32(r[8])!=0;h.NacinPlacanja="Virman";
                // Closes the header reader early, because its scope would otherwise stay open
                // while cmd2 runs on the same connection.
                await r.DisposeAsync();
                // When the VAT flag is set, stored prices are taken as gross at 17% and reduced to
                // net, rounded to four places: 117 becomes 100.0000 and 10 becomes 8.5470. Without
                // the flag the price is kept as stored and the rate is 0.
                await using var cmd2=new SqlCommand("SELECT R.SIFROB,ISNULL(A.NAZIV,''),ISNULL(A.JMJ,'KOM'),R.KOLICINA,ISNULL(R.NC,0),ISNULL(R.CIJENA,0) FROM RobaKartica R LEFT JOIN Robe A ON A.SIFROB=R.SIFROB WHERE R.TIPOBJ=@t AND R.SIFOBJ=@s AND R.TIPDOK=101 AND R.BRDOK=@b ORDER BY R.RBR",cn); cmd2.Parameters.AddWithValue("@t",tip);cmd2.Parameters.AddWithValue("@s",sifObj);cmd2.Parameters.AddWithValue("@b",brDok);await using var r2=await cmd2.ExecuteReaderAsync();while(await r2.ReadAsync()){var rawCijena=Convert.ToDecimal(r2[5]);h.Stavke.Add(new GpInvoiceLine{SifRob=Convert.ToInt32(r2[0]),Naziv=r2[1]?.ToString()??"",Jmj=r2[2]?.ToString()??"KOM",Kolicina=Convert.ToDecimal(r2[3]),Nc=Convert.ToDecimal(r2[4]),Cijena=pdv?Math.Round(rawCijena/1.17m,4):rawCijena,PdvStopa=pdv?17m:0m});}
            }
            return h;
        }
    }
}
