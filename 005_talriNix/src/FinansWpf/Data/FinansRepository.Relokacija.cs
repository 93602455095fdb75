/*
 * Posts an automatic material receipt into the destination warehouse for a relocation document,
 * using the caller's connection and transaction. It checks that the destination warehouse exists
 * and that no receipt already carries the relocation's reference, then takes the next receipt
 * number and inserts the header. For each line it finds or creates the linked material, blocks a
 * reversal when stock would fall short, writes a card row, and recomputes the stored quantity and
 * average price. Finally it writes the receipt reference back onto the source document and returns
 * the new number.
 */
using FinansWpf.Models;
using talriNix.Shared;
using Microsoft.Data.SqlClient;
using System.Text;

namespace FinansWpf.Data
{
 public sealed partial class FinansRepository
 {
  private static async Task<int> KreirajAutomatskiUlazIzRelokacijeAsync(SqlConnection cn,SqlTransaction tr,RelokacijaDokument izvor)
  {
   // The source document's KomitId is used as the destination warehouse code for every query
   // below.
   string odredisnoSkladisteSifra=izvor.KomitId;
   // The reference joins four source fields, so TipObj "R", SifObj "3", TipDok "55" and BrDok "10"
   // give "R3/55-10". It becomes the receipt's POZNABR and is how duplicates are found.
   string poz=$"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";
   await using(var chk=new SqlCommand("SELECT COUNT(*) FROM Komitenti WHERE TIP='S' AND SIFRA=@s",cn,tr)){chk.Parameters.AddWithValue("@s",odredisnoSkladisteSifra);if(Convert.ToInt32(await chk.ExecuteScalarAsync())==0)throw new InvalidOperationException($"Odredišno skladište materijala S{odredisnoSkladisteSifra} ne postoji u šifarniku Komitenti.");}
   // UPDLOCK with HOLDLOCK keeps the matching range locked until the transaction ends. A second
   // concurrent posting of the same relocation therefore waits here instead of also finding
   // nothing and inserting a duplicate receipt.
   await using(var cmdPostoji=new SqlCommand("SELECT TOP 1 BRDOK FROM DokumentMaterijal WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND POZNABR=@v",cn,tr))
   {
    cmdPostoji.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdPostoji.Parameters.AddWithValue("@v",poz);
    object? postojeci=await cmdPostoji.ExecuteScalarAsync();
    if(postojeci!=null&&postojeci is not DBNull)throw new InvalidOperationException($"Za ovaj TIP 55 već postoji materijalni ulaz S{odredisnoSkladisteSifra}/1-{Convert.ToInt32(postojeci)}.");
   }
   int brdok=0;
   // Numbering is per warehouse and document type 1. With no existing rows it yields 1, and the
   // range lock stops two postings from taking the same number.
   await using(var cmdBr=new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM DokumentMaterijal WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1",cn,tr)){cmdBr.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);brdok=Convert.ToInt32(await cmdBr.ExecuteScalarAsync());}
   // The header is inserted already marked posted (KNJIZENO=1), and DATUM also fills POZDATUM.
   await using(var cmdDok=new SqlCommand("INSERT INTO DokumentMaterijal\r\n(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,KNJIZENOPLACANJE,PLACENO,PDV,FISKRACUN)\r\nVALUES('S',@m,1,@b,@tk,@ko,@dt,@op,@poz,@dt,1,@nap,0,0,0,0)",cn,tr))
   {
    cmdDok.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdDok.Parameters.AddWithValue("@b",brdok);
    cmdDok.Parameters.AddWithValue("@tk",izvor.TipObj);cmdDok.Parameters.AddWithValue("@ko",izvor.SifObj);cmdDok.Parameters.AddWithValue("@dt",izvor.Datum);
    cmdDok.Parameters.AddWithValue("@op","AUTOMATSKI ULAZ IZ RELOKACIJE "+poz);cmdDok.Parameters.AddWithValue("@poz",poz);
    cmdDok.Parameters.AddWithValue("@nap","Automatski kreirano knjiženjem relokacije "+poz);
    await cmdDok.ExecuteNonQueryAsync();
   }
   int rb=0;
   foreach(var s in izvor.Stavke)
   {
    int matId=0;
    // When several materials are linked to the goods code, the lowest SIFMAT wins.
    await using(var cmdMat=new SqlCommand("SELECT TOP 1 SIFMAT FROM RobeMaterijal WHERE SIFROB=@r AND TIP='M' ORDER BY SIFMAT",cn,tr))
    {
     cmdMat.Parameters.AddWithValue("@r",s.SifRob);
     object? m=await cmdMat.ExecuteScalarAsync();
     if(m!=null&&m is not DBNull)matId=Convert.ToInt32(m);
    }
    // With no link, a new material is created with the next free code. Its name, unit and tariff
    // come from Robe when that row exists; otherwise the line's own name and unit are used with
    // tariff 1.
    if(matId<=0)
    {
     await using(var cmdMaxMat=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Materijal WITH (UPDLOCK,HOLDLOCK) WHERE TIP='M'",cn,tr)){matId=Convert.ToInt32(await cmdMaxMat.ExecuteScalarAsync());}
     string naziv=s.NazivRobe;string jmj=s.Jmj;int tarId=1;
     await using(var cmdRoba=new SqlCommand("SELECT ISNULL(NAZIV,''),ISNULL(JMJ,''),ISNULL(TARID,1) FROM Robe WHERE SIFROB=@r",cn,tr))
     {
      cmdRoba.Parameters.AddWithValue("@r",s.SifRob);
      await using var rdr=await cmdRoba.ExecuteReaderAsync();
      if(await rdr.ReadAsync()){naziv=rdr.GetString(0).Trim();jmj=rdr.GetString(1).Trim();tarId=Convert.ToInt32(rdr.GetValue(2));}
     }
     await using(var cmdNoviMat=new SqlCommand("INSERT INTO Materijal(TIP,SIFRA,NAZIV,JMJ,CIJENA,FC,MINKOL,KOLICINA,ASORTIMAN,SIFTAR)\r\nVALUES('M',@s,@n,@j,@c,@f,0,0,0,@t)",cn,tr))
     {
      cmdNoviMat.Parameters.AddWithValue("@s",matId);cmdNoviMat.Parameters.AddWithValue("@n",naziv);cmdNoviMat.Parameters.AddWithValue("@j",jmj);
      cmdNoviMat.Parameters.AddWithValue("@c",s.Nc);cmdNoviMat.Parameters.AddWithValue("@f",s.Fc);cmdNoviMat.Parameters.AddWithValue("@t",tarId);
      await cmdNoviMat.ExecuteNonQueryAsync();
     }
     await using(var cmdVeza=new SqlCommand("INSERT INTO RobeMaterijal(SIFROB,TIP,SIFMAT) VALUES(@r,'M',@m)",cn,tr))
     {
      cmdVeza.Parameters.AddWithValue("@r",s.SifRob);cmdVeza.Parameters.AddWithValue("@m",matId);
      await cmdVeza.ExecuteNonQueryAsync();
     }
    }
    // The line's Nc is used as the price when it is positive, otherwise Fc.
    double cijena=s.Nc>0d?s.Nc:s.Fc;
    // A negative quantity is a reversal and is checked against locked stock. For example, stock 2
    // and quantity -3 give -1, which is below -0.0005, so the whole transaction is aborted.
    if(s.Kolicina<-0.0005)
    {
     await using(var cmdStanje=new SqlCommand("SELECT ISNULL(KOLICINA,0) FROM MaterijalKolicina WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat",cn,tr))
     {
      cmdStanje.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdStanje.Parameters.AddWithValue("@mat",matId);
      object? q=await cmdStanje.ExecuteScalarAsync();
      double stanje=q==null||q is DBNull?0d:Convert.ToDouble(q);
      if(stanje+s.Kolicina<-0.0005)throw new InvalidOperationException($"Storno relokacije nije moguć: skladište S{odredisnoSkladisteSifra} nema dovoljno materijala {matId}. Stanje {stanje:N3}, potrebno {Math.Abs(s.Kolicina):N3}.");
     }
    }
    // RBR counts lines from 1 in loop order, and the stored value is quantity times price rounded
    // to 2 decimals.
    await using(var cmdKartica=new SqlCommand("INSERT INTO KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC)\r\nVALUES('S',@m,1,@b,@rbr,'M',@mat,@kol,@c,@vr,1,@fc)",cn,tr))
    {cmdKartica.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdKartica.Parameters.AddWithValue("@b",brdok);cmdKartica.Parameters.AddWithValue("@rbr",++rb);cmdKartica.Parameters.AddWithValue("@mat",matId);cmdKartica.Parameters.AddWithValue("@kol",s.Kolicina);cmdKartica.Parameters.AddWithValue("@c",cijena);cmdKartica.Parameters.AddWithValue("@vr",Math.Round(s.Kolicina*cijena,2));cmdKartica.Parameters.AddWithValue("@fc",s.Fc);
    await cmdKartica.ExecuteNonQueryAsync();}
    double kolicina=0d;double vrijednost=0d;
    // Totals are rebuilt from every card row for this material in this warehouse, not adjusted
    // incrementally. Each row is signed by MULT and rounded before summing.
    await using(var cmdSuma=new SqlCommand("SELECT ISNULL(SUM(ROUND(KOLICINA*MULT,3)),0),ISNULL(SUM(ROUND(VRIJEDNOST*MULT,2)),0)\r\nFROM KarticaMaterijala WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat",cn,tr))
    {
     cmdSuma.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdSuma.Parameters.AddWithValue("@mat",matId);
     await using var rdr=await cmdSuma.ExecuteReaderAsync();
     if(await rdr.ReadAsync()){kolicina=Convert.ToDouble(rdr.GetValue(0));vrijednost=Convert.ToDouble(rdr.GetValue(1));}
    }
    // Value 25.00 over quantity 10 gives an average of 2.5. A quantity under 0.001 yields 0, and
    // the UPDATE then keeps the existing CIJENA.
    double prosjecnaCijena=Math.Abs(kolicina)>=0.001?vrijednost/kolicina:0d;
    await using(var cmdKolicina=new SqlCommand("IF EXISTS(SELECT 1 FROM MaterijalKolicina WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat)\r\n UPDATE MaterijalKolicina SET KOLICINA=@kol,CIJENA=CASE WHEN ABS(@kol)>=0.001 THEN @c ELSE CIJENA END WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat\r\nELSE INSERT INTO MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES('S',@m,'M',@mat,@kol,@c)",cn,tr))
    {
     cmdKolicina.Parameters.AddWithValue("@m",odredisnoSkladisteSifra);cmdKolicina.Parameters.AddWithValue("@mat",matId);
     cmdKolicina.Parameters.AddWithValue("@kol",kolicina);cmdKolicina.Parameters.AddWithValue("@c",prosjecnaCijena);
     await cmdKolicina.ExecuteNonQueryAsync();
    }
   }
   // Writes "S{warehouse}/1-{number}" into the source document's BRDOP, linking it to the receipt.
   // AddKey fills the source key parameters.
   await using(var cmdVezaDok=new SqlCommand("UPDATE RobaDokument SET BRDOP=@p WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr))
   {
    AddKey(cmdVezaDok,izvor);
    cmdVezaDok.Parameters.AddWithValue("@p",$"S{odredisnoSkladisteSifra}/1-{brdok}");
    await cmdVezaDok.ExecuteNonQueryAsync();
   }
   // The receipt number lets the caller report or reference the new document.
   return brdok;
  }
 }
}
