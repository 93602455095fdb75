/*
 * Fills a caller-supplied RobniDokument with its header and item rows from the database, after a
 * view-rights check on the document's object. The header row from RobaDokument is read first,
 * because its posted flag decides which item table is read. Each item row is joined with goods,
 * tariff and stock quantity, and its margin is derived. Input rebates and used-vehicle data are
 * loaded last, so the document is complete when true is returned.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data
{
    /// <summary>
    /// Učitava zaglavlje i stavke robnog dokumenta iz RobaDokument + RobaKartica / RobaKarticaPredracuna.
    /// </summary>
    public sealed partial class FinansRepository
    {
        /// <summary>
        /// Returns false only when no header row matches the key; the document's key fields must
        /// already be set.
        /// </summary>
        public async Task<bool>UcitajDokumentAsync(RobniDokument d)
        {
            // The rights check for viewing runs before any connection is opened.
            await FinansWpf.Services.UserAccess.DemandAsync(_cs,d.TipObj,d.SifObj,talriNix.Shared.Security.RightAction.View);await using var cn=new Microsoft.Data.SqlClient.SqlConnection(_cs);await cn.OpenAsync();
            // Missing values fall back to defaults: Datum to today, TipKom to "-", FakDat and
            // DopDat to Datum, UplataId to 1; numeric flags become true only when non-zero.
            await using var cmd=new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 DATUM,TIPKOM,KOMITID,ISNULL(VOZILOID,0),ISNULL(BRDOP,''),ISNULL(BRFAK,''),FAKDAT,DOPDAT,\r\nISNULL(OPIS,''),ISNULL(PLACENO,0),ISNULL(ROKPL,0),ISNULL(NAPOMENA,''),ISNULL(PDV,0),ISNULL(FISKRACUN,0),ISNULL(SIFRABAT,0),ISNULL(KNJIZENO,0),ISNULL(UPLATA,1)\r\nFROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn);AddKey(cmd,d);await using var rd=await cmd.ExecuteReaderAsync();if(!await rd.ReadAsync())return false;d.Datum=rd.IsDBNull(0)?DateTime.Today:rd.GetDateTime(0);d.TipKom=rd.IsDBNull(1)?"-":rd.GetString(1).Trim();d.KomitId=rd.IsDBNull(2)?0:System.Convert.ToInt32(rd.GetValue(2));d.VoziloId=System.Convert.ToInt32(rd.GetValue(3));d.BrDop=System.Convert.ToString(rd.GetValue(4))?.Trim()??"" ;d.BrFak=System.Convert.ToString(rd.GetValue(5))?.Trim()??"" ;d.FakDat=rd.IsDBNull(6)?d.Datum:rd.GetDateTime(6);d.DopDat=rd.IsDBNull(7)?d.Datum:rd.GetDateTime(7);d.Opis=System.Convert.ToString(rd.GetValue(8))?.Trim()??"" ;d.Placeno=System.Convert.ToInt32(rd.GetValue(9))!=0;d.RokPl=System.Convert.ToInt32(rd.GetValue(10));d.Napomena=System.Convert.ToString(rd.GetValue(11))?.Trim()??"" ;d.Pdv=System.Convert.ToInt32(rd.GetValue(12))!=0;d.FiskRacun=System.Convert.ToInt32(rd.GetValue(13));d.SifRabat=System.Convert.ToInt64(rd.GetValue(14));d.Knjizeno=System.Convert.ToInt32(rd.GetValue(15))!=0;d.UplataId=rd.IsDBNull(16)?1:System.Convert.ToInt32(rd.GetValue(16));

            // For TipDok 0 on an object of type M or V, the object itself becomes the counterparty
            // and the vehicle is reset to 0.
            if(d.TipDok==0&&(d.TipObj=="M"||d.TipObj=="V")){d.TipKom=d.TipObj;d.KomitId=d.SifObj;d.VoziloId=0;await OsigurajDefaultVoziloAsync(d.TipKom,d.KomitId);}

            // Stavke is cleared so a reload does not duplicate rows. An unposted document with
            // rows in RobaKarticaPredracuna reads them from there; otherwise RobaKartica is used.
            d.Stavke.Clear();string loadStavkeTable=KoristiPredracunskuKarticu(d.TipDok)?"RobaKarticaPredracuna":(d.Knjizeno||!await ImaStavkiAsync(cn,"RobaKarticaPredracuna",d)?"RobaKartica":"RobaKarticaPredracuna");string sql="SELECT K.RBR,K.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),K.KOLICINA,K.FC,K.NC,K.CIJENA,K.DUZCIJENA,ISNULL(K.RABAT,0),\r\nISNULL(T.TAR,''),ISNULL(T.PPP,0),ISNULL(Q.KOLICINA,0)\r\nFROM "+loadStavkeTable+" K\r\nLEFT JOIN Robe R ON R.SIFROB=K.SIFROB\r\nLEFT JOIN Tarife T ON T.SIFTAR=R.TARID\r\nLEFT JOIN RobaKolicina Q ON Q.TIPOBJ=K.TIPOBJ AND Q.SIFOBJ=K.SIFOBJ AND Q.SIFROB=K.SIFROB\r\nWHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR";
            // For object type M the VAT is taken out of the price (120 at 20% gives 100), and for
            // TipDok above 100 the rebate is applied (10% gives 90).
            await using var scmd=new Microsoft.Data.SqlClient.SqlCommand(sql,cn);AddKey(scmd,d);await using var sr=await scmd.ExecuteReaderAsync();while(await sr.ReadAsync()){double fc=System.Convert.ToDouble(sr.GetValue(6));double nc=System.Convert.ToDouble(sr.GetValue(7));double cij=System.Convert.ToDouble(sr.GetValue(8));double rabat=System.Convert.ToDouble(sr.GetValue(10));double pdvProc=System.Convert.ToDouble(sr.GetValue(12));double cijBezPdv=(d.TipObj=="M"&&pdvProc>0)?cij/(1.0+pdvProc/100.0):cij;double duzCij=d.TipDok>100?cijBezPdv*(100.0-rabat)/100.0:cijBezPdv;
            // The margin uses that net price: with Nc 75 it is 100*(90-75)/75 = 20; Nc 0 gives 0.
            // DuzCijena itself is stored as read.
            d.Stavke.Add(new RobnaStavka{Rbr=System.Convert.ToInt32(sr.GetValue(0)),SifRob=System.Convert.ToInt32(sr.GetValue(1)),BarKod=sr.GetString(2).Trim(),NazivRobe=sr.GetString(3).Trim(),Jmj=sr.GetString(4).Trim(),Kolicina=System.Convert.ToDouble(sr.GetValue(5)),Fc=fc,ZavisniTrosak=FinansWpf.Services.UlaznaKalkulacijaTrosak.IzNc(d.TipDok,d.Pdv,fc,nc,pdvProc),Nc=nc,Cijena=cij,DuzCijena=System.Convert.ToDouble(sr.GetValue(9)),Rabat=rabat,Ruc=nc!=0?100*(duzCij-nc)/nc:0,PdvProc=pdvProc});}

            // Runs on the same open connection, after the items are loaded.
            await LoadUlazniRabatAsync(cn,d);
            // Used-vehicle data comes from a separate repository on the same connection string.
            d.PolovnoVozilo=await new PolovnaVozilaRepository(_cs).LoadAsync(d);return true;
        }
    }
}
