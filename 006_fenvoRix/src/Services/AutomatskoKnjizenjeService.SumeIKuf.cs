/*
 * Computes the money totals that automatic ledger posting needs for a goods document, and writes
 * purchase VAT ledger rows into dbo.KufKifKartica. Each sum method runs one aggregate query over
 * the document's card lines, joins goods, tariffs and partners, reads a single row into a sum
 * object and throws if no row comes back. UpisiKufUvozIliRedovniAsync chooses between one regular
 * purchase entry through UpisiKufAsync and one entry per import or separately booked cost read by
 * DajUvozneTroskoveAsync. Every command runs on the caller's connection and transaction, so all
 * reads and inserts commit or roll back together.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Returns incoming totals for a receipt: purchase value, cost value, retail tax, input VAT,
    /// retail amount and supplier data. Document types 1 and 21 go to DajNetoUlazSumAsync instead.
    /// </summary>
    private static async Task<UlazSum> DajUlazSumAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        if(d.TipDok==1||d.TipDok==21) return await DajNetoUlazSumAsync(cn,tr,d);
        // Tax is pulled out of a gross price as price minus price/(1+rate/100); at 117 and a 17
        // rate that gives 17. Input VAT is zero when the document's PDV flag is zero. Pro-forma
        // rows are used only when the posted card has no rows for that document key, so a line is
        // never counted from both tables.
        const string sql=@"SELECT ISNULL(SUM(ROUND(K.KOLICINA*K.FC,2)),0) FI,
 ISNULL(SUM(ROUND(K.KOLICINA*K.NC,2)),0) NI,
 ISNULL(SUM(ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2)),0) POREZ,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(ROUND(K.KOLICINA*(K.FC-K.FC/(1+ISNULL(T.PPP,0)/100.0)),2)),0) END PRETPOREZ,
 ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0) IZNOS,
 ISNULL(KO.PROTUKONTO,'0') KONTODOB, ISNULL(KO.NAZ1,''), ISNULL(D.PDVProc,0)
FROM dbo.RobaDokument D
JOIN (
    SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA
    FROM dbo.RobaKartica
    UNION ALL
    SELECT P.TIPOBJ,P.SIFOBJ,P.TIPDOK,P.BRDOK,P.RBR,P.SIFROB,P.KOLICINA,P.FC,P.NC,P.CIJENA,P.DUZCIJENA
    FROM dbo.RobaKarticaPredracuna P
    WHERE NOT EXISTS (SELECT 1 FROM dbo.RobaKartica R
        WHERE R.TIPOBJ=P.TIPOBJ AND R.SIFOBJ=P.SIFOBJ AND R.TIPDOK=P.TIPDOK AND R.BRDOK=P.BRDOK)
) K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
WHERE D.TIPOBJ=@o AND D.SIFOBJ=@s AND D.TIPDOK=@t AND D.BRDOK=@b
GROUP BY D.PDV,KO.PROTUKONTO,KO.NAZ1,D.PDVProc";
        await using var cmd=new SqlCommand(sql,cn,tr);PDoc(cmd,d);
        await using var r=await cmd.ExecuteReaderAsync();
        // Because the query groups by document and partner columns, a document with no card lines
        // yields no row at all and ends here.
        if(!await r.ReadAsync())throw new InvalidOperationException("Ne mogu izračunati kalkulaciju za finansijsko knjiženje.");
        var s=new UlazSum{Fi=D(r,0),Ni=D(r,1),Porez=D(r,2),Pretporez=D(r,3),Iznos=D(r,4),KontoDob=r.GetString(5).Trim(),NazivKom=r.GetString(6).Trim(),PdvProc=D(r,7)};
        // Margin is retail amount less tax less cost value. The second figure is cost value minus
        // purchase value plus input VAT: with Fi 117 holding 17 VAT and Ni 100 it is 100-117+17 =
        // 0.
        s.Ruc=R2(s.Iznos-s.Porez-s.Ni); s.Zt=R2(s.Ni-s.Fi+s.Pretporez);
        return s;
    }
    /// <summary>
    /// Returns outgoing invoice totals with gross and VAT split between goods and services. Lines
    /// whose assortment BEZKOL is 0 or missing count as goods, and 1 counts as services. Lines with
    /// other BEZKOL values are in the grand totals but in neither split.
    /// </summary>
    private static async Task<IzlazSum> DajIzlazSumAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        // Gross and VAT expressions come from RacunSqlObracun with the card alias K. When KOMITID
        // is 0, the location comes from the municipality of the partner record that matches the
        // document's own object. Otherwise it comes from the customer's municipality, with -1 when
        // none is found.
        string sql=$@"SELECT
 ISNULL(SUM({RacunSqlObracun.Gross("K")}),0) GROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM({RacunSqlObracun.Vat("K","ISNULL(T.PPP,0)")}),0) END TAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0) GOODSGROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Vat("K","ISNULL(T.PPP,0)")} ELSE 0 END),0) END GOODSTAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0) GOODSNC,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0) SERVICEGROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN {RacunSqlObracun.Vat("K","ISNULL(T.PPP,0)")} ELSE 0 END),0) END SERVICETAX,
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0) DUZI,
 ISNULL(KO.KONTO,'0'),ISNULL(KO.NAZ1,''),ISNULL(KO.PDV,0),
 CASE WHEN ISNULL(D.KOMITID,0)=0
      THEN ISNULL(CONVERT(int,OO.LOKACIJA),-1)
      ELSE ISNULL(CONVERT(int,O.LOKACIJA),-1) END LOKACIJA
FROM dbo.RobaDokument D
JOIN (
    SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,RABAT
    FROM dbo.RobaKartica
    UNION ALL
    SELECT P.TIPOBJ,P.SIFOBJ,P.TIPDOK,P.BRDOK,P.RBR,P.SIFROB,P.KOLICINA,P.FC,P.NC,P.CIJENA,P.DUZCIJENA,P.RABAT
    FROM dbo.RobaKarticaPredracuna P
    WHERE NOT EXISTS (SELECT 1 FROM dbo.RobaKartica R
        WHERE R.TIPOBJ=P.TIPOBJ AND R.SIFOBJ=P.SIFOBJ AND R.TIPDOK=P.TIPDOK AND R.BRDOK=P.BRDOK)
) K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN dbo.Opstine O ON O.SIFRA=KO.SIFOPST
-- KOMITID=0 = nepoznato fizičko lice. Za takav MP promet lokacija je lokacija MP objekta,
-- a ne kupca koji ne postoji u šifarniku.
LEFT JOIN dbo.Komitenti OBJ ON OBJ.TIP=D.TIPOBJ AND OBJ.SIFRA=D.SIFOBJ
LEFT JOIN dbo.Opstine OO ON OO.SIFRA=OBJ.SIFOPST
WHERE D.TIPOBJ=@o AND D.SIFOBJ=@s AND D.TIPDOK=@t AND D.BRDOK=@b
GROUP BY D.PDV,D.KOMITID,KO.KONTO,KO.NAZ1,KO.PDV,O.LOKACIJA,OO.LOKACIJA";
        await using var cmd = new SqlCommand(sql, cn, tr); PDoc(cmd, d);
        await using var r = await cmd.ExecuteReaderAsync();
        if(!await r.ReadAsync()) throw new InvalidOperationException("Ne mogu izračunati VP račun za finansijsko knjiženje.");
        // Any nonzero partner PDV value counts as a VAT-registered partner.
        var s=new IzlazSum{Gross=D(r,0),Tax=D(r,1),GoodsGross=D(r,2),GoodsTax=D(r,3),GoodsNc=D(r,4),ServiceGross=D(r,5),ServiceTax=D(r,6),Duzi=D(r,7),KontoKup=r.GetString(8).Trim(),NazivKom=r.GetString(9).Trim(),KomitentPdv=Convert.ToInt32(r.GetValue(10))!=0,Lokacija=Convert.ToInt32(r.GetValue(11))};return s;
    }
    /// <summary>
    /// Returns totals for a transfer document. For types 51, 54, 55 and 56 the DUZCIJENA price
    /// replaces CIJENA in the tax and amount sums. Partner type, partner id and the document VAT
    /// flag are read back for the caller.
    /// </summary>
    private static async Task<PrenosSum> DajPrenosSumAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        const string sql=@"SELECT
 ISNULL(SUM(ROUND(K.KOLICINA*K.FC,2)),0) FI,
 ISNULL(SUM(ROUND(K.KOLICINA*K.NC,2)),0) NI,
 ISNULL(SUM(ROUND(K.KOLICINA*((CASE WHEN D.TIPDOK IN (51,54,55,56) THEN K.DUZCIJENA ELSE K.CIJENA END)
      -(CASE WHEN D.TIPDOK IN (51,54,55,56) THEN K.DUZCIJENA ELSE K.CIJENA END)/(1+ISNULL(T.PPP,0)/100.0)),2)),0) POREZ,
 ISNULL(SUM(ROUND(K.KOLICINA*(CASE WHEN D.TIPDOK IN (51,54,55,56) THEN K.DUZCIJENA ELSE K.CIJENA END),2)),0) IZNOS,
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0) DUZI,
 ISNULL(D.TIPKOM,''),ISNULL(D.KOMITID,0),ISNULL(D.PDV,0)
FROM dbo.RobaDokument D
JOIN (
    SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA
    FROM dbo.RobaKartica
    UNION ALL
    SELECT P.TIPOBJ,P.SIFOBJ,P.TIPDOK,P.BRDOK,P.RBR,P.SIFROB,P.KOLICINA,P.FC,P.NC,P.CIJENA,P.DUZCIJENA
    FROM dbo.RobaKarticaPredracuna P
    WHERE NOT EXISTS (SELECT 1 FROM dbo.RobaKartica R
        WHERE R.TIPOBJ=P.TIPOBJ AND R.SIFOBJ=P.SIFOBJ AND R.TIPDOK=P.TIPDOK AND R.BRDOK=P.BRDOK)
) K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
WHERE D.TIPOBJ=@o AND D.SIFOBJ=@s AND D.TIPDOK=@t AND D.BRDOK=@b
GROUP BY D.TIPKOM,D.KOMITID,D.PDV";
        await using var cmd=new SqlCommand(sql,cn,tr);PDoc(cmd,d);
        await using var r=await cmd.ExecuteReaderAsync();
        if(!await r.ReadAsync())throw new InvalidOperationException("Ne mogu izračunati prenos za finansijsko knjiženje.");
        var s=new PrenosSum{Fi=D(r,0),Ni=D(r,1),Porez=D(r,2),Iznos=D(r,3),Duzi=D(r,4),TipKom=r.GetString(5).Trim(),KomitId=Convert.ToInt32(r.GetValue(6))};
        // Tax is zeroed when the document VAT flag is 0, and margin uses that value: Iznos 117,
        // tax 17 and Ni 90 give a margin of 10. The Zt field is always 0 for transfers.
        decimal porez=Convert.ToInt32(r.GetValue(7))==0?0:s.Porez;s.Porez=R2(porez);s.Ruc=R2(s.Iznos-porez-s.Ni);s.Zt=0;
        return s;
    }
    /// <summary>
    /// Sums a price change as quantity times (new minus old price), and its tax part as
    /// difference·rate/(100+rate). A difference of 11.70 at rate 17 gives 1.70. With no GROUP BY, a
    /// document without lines still returns one row of zeros.
    /// </summary>
    private static async Task<NivelacijaSum> DajNivelacijuAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        const string sql=@"SELECT ISNULL(SUM(ROUND(K.KOLICINA*(K.NCIJENA-K.SCIJENA),2)),0),
 ISNULL(SUM(ROUND(K.KOLICINA*(K.NCIJENA-K.SCIJENA)*ISNULL(T.PPP,0)/(100.0+ISNULL(T.PPP,0)),2)),0)
FROM dbo.RobaNivelacijaKartica K
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
WHERE K.TIPOBJ=@o AND K.SIFOBJ=@s AND K.TIPDOK=@t AND K.BRDOK=@b";
        await using var cmd=new SqlCommand(sql,cn,tr);PDoc(cmd,d);
        await using var r=await cmd.ExecuteReaderAsync();
        if(!await r.ReadAsync())throw new InvalidOperationException("Ne mogu izračunati nivelaciju za GK.");
        return new NivelacijaSum{Iznos=D(r,0),Porez=D(r,1)};
    }

    /// <summary>
    /// Returns the document's extra costs in ID order, or an empty list when the cost table does
    /// not exist.
    /// </summary>
    private static async Task<List<UvozniTrosak>> DajUvozneTroskoveAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        var troskovi=new List<UvozniTrosak>();
        if(await new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.RobniDokumentTrosakKalkulacije','U') IS NULL THEN 0 ELSE 1 END",cn,tr).ExecuteScalarAsync() is not int postoji || postoji==0) return troskovi;
        // Adds the deductible-percentage column (default 100) and the cost-account column when
        // they are absent, inside the same transaction. The select below names both columns, so
        // this must run first.
        await using(var schema=new SqlCommand("IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','PDV_ODBITAK_PROC') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD PDV_ODBITAK_PROC decimal(9,4) NOT NULL CONSTRAINT DF_RDTK_PDVOD_AK DEFAULT(100); IF COL_LENGTH('dbo.RobniDokumentTrosakKalkulacije','KONTO_TROSKA') IS NULL ALTER TABLE dbo.RobniDokumentTrosakKalkulacije ADD KONTO_TROSKA nvarchar(30) NULL;",cn,tr)) await schema.ExecuteNonQueryAsync();
        // Missing values fall back to defaults: kind 'FAKTURA', the document date, partner type
        // 'K' for blank or 'D', ULAZI_U_NC true and deductible 100 percent. The kind is
        // upper-cased so the "JCI" comparisons match any casing.
        await using var cmd=new SqlCommand("SELECT ISNULL(DOKVRSTA,'FAKTURA'),ISNULL(BROJDOK,''),ISNULL(DATDOK,@dat),CASE WHEN ISNULL(TIPKOM,'') IN ('','D') THEN 'K' ELSE TIPKOM END,ISNULL(SIFKOM,0),ISNULL(IZNOS,0),ISNULL(JCIOSNOVICA,0),ISNULL(PDV,0),ISNULL(UKLJUCEN_U_JCI,0),ISNULL(ULAZI_U_NC,1),ISNULL(POSEBAN_KUF,0),ISNULL(PDV_ODBITAK_PROC,100),ISNULL(KONTO_TROSKA,'') FROM dbo.RobniDokumentTrosakKalkulacije WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b ORDER BY ID",cn,tr);PDoc(cmd,d);cmd.Parameters.AddWithValue("@dat",d.Datum);
        await using var r=await cmd.ExecuteReaderAsync();
        while(await r.ReadAsync()) troskovi.Add(new UvozniTrosak(r.GetString(0).Trim().ToUpperInvariant(),r.GetString(1).Trim(),r.GetDateTime(2),r.GetString(3).Trim(),Convert.ToInt32(r.GetValue(4)),D(r,5),D(r,6),D(r,7),Convert.ToBoolean(r.GetValue(8)),Convert.ToBoolean(r.GetValue(9)),Convert.ToBoolean(r.GetValue(10)),D(r,11),r.GetString(12).Trim()));
        return troskovi;
    }
    /// <summary>
    /// True only when the partner's municipality LOKACIJA is 3. A missing partner gives a null
    /// scalar and returns false.
    /// </summary>
    private static async Task<bool> KomitentJeInoAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d) {
        await using var cmd=new SqlCommand("SELECT CASE WHEN ISNULL(CONVERT(int,O.LOKACIJA),-1)=3 THEN 1 ELSE 0 END FROM dbo.Komitenti K LEFT JOIN dbo.Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@t AND K.SIFRA=@s",cn,tr);
        cmd.Parameters.AddWithValue("@t",d.TipKom);cmd.Parameters.AddWithValue("@s",d.KomitId);
        var x=await cmd.ExecuteScalarAsync();return Convert.ToInt32(x??0)==1;
    }

    /// <summary>
    /// Without any JCI cost, the regular entry is written and its ledger part is reused. With a JCI
    /// cost, the regular entry is skipped and only the yearly automatic part is fetched or created.
    /// Then each JCI cost, and each cost kept out of the JCI but flagged for its own entry, gets
    /// its own row with the next ordinal.
    /// </summary>
    private static async Task<int> UpisiKufUvozIliRedovniAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s, string? taxOwner = null) {
        var tros=await DajUvozneTroskoveAsync(cn,tr,d);
        int dio=!tros.Any(x=>x.DokVrsta=="JCI") ? await UpisiKufAsync(cn,tr,d,s,taxOwner) : await DajIliKreirajDioAsync(cn,tr,"U",d,$"Automatski KUF {d.Datum:yyyy}");
        foreach(var x in tros.Where(x=>x.DokVrsta=="JCI" || (!x.UJci && x.PosebanKuf))) {
            int rbr=await SljedeciRbrAsync(cn,tr,"U",d,dio);
            // A blank cost partner type or non-positive code falls back to the document's partner.
            string tipKom=string.IsNullOrWhiteSpace(x.TipKom)?d.TipKom:x.TipKom;int sifKom=x.SifKom>0?x.SifKom:d.KomitId;
            string tipFak=await TipUlazaKomitentaAsync(cn,tr,tipKom,sifKom,x.DokVrsta=="JCI",x.DokVrsta!="JCI");
            // For a JCI row the base is the customs base and the gross column holds only the VAT:
            // base 1000 with VAT 170 stores 170. Other costs store base plus VAT, so 100 and 17
            // give 117.
            decimal osnovica=x.DokVrsta=="JCI"?x.JciOsnovica:x.Iznos;decimal pdv=x.Pdv;
            decimal iznosSaPdv=x.DokVrsta=="JCI"?pdv:R2(osnovica+pdv);
            // The deductible share is clamped to 0–100 percent. VAT 17 at 50 gives 8.50 deductible
            // and 8.50 not.
            decimal procOd=Math.Clamp(x.PdvOdbitakProc,0,100);decimal pdvOd=R2(pdv*procOd/100);decimal pdvNe=R2(pdv-pdvOd);
            string brFak=string.IsNullOrWhiteSpace(x.Broj)?$"{x.DokVrsta}-{d.BrDok}":x.Broj;
            string komTip=string.IsNullOrWhiteSpace(x.TipKom)?d.TipKom:x.TipKom;int komSif=x.SifKom>0?x.SifKom:d.KomitId;
            const string sql="INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM,talriNix_RobniDokument) VALUES('U',@o,@s,@dio,@r,@tf,@df,@bf,@tk,@sk,@os,@pdv,@sa,@od,@ne,@dat,@owner)";
            await using var kufCmd=new SqlCommand(sql,cn,tr);
            kufCmd.Parameters.AddWithValue("@owner",taxOwner ?? KufKifVlasnik(d));kufCmd.Parameters.AddWithValue("@o",d.TipObj);kufCmd.Parameters.AddWithValue("@s",d.SifObj);kufCmd.Parameters.AddWithValue("@dio",dio);kufCmd.Parameters.AddWithValue("@r",rbr);kufCmd.Parameters.AddWithValue("@tf",tipFak);kufCmd.Parameters.AddWithValue("@df",x.Datum);kufCmd.Parameters.AddWithValue("@bf",brFak);kufCmd.Parameters.AddWithValue("@tk",komTip);kufCmd.Parameters.AddWithValue("@sk",komSif);kufCmd.Parameters.AddWithValue("@os",R2(osnovica));kufCmd.Parameters.AddWithValue("@pdv",R2(pdv));kufCmd.Parameters.AddWithValue("@sa",R2(iznosSaPdv));kufCmd.Parameters.AddWithValue("@od",pdvOd);kufCmd.Parameters.AddWithValue("@ne",pdvNe);kufCmd.Parameters.AddWithValue("@dat",d.Datum);
            await kufCmd.ExecuteNonQueryAsync();
        }
        return dio;
    }
    /// <summary>
    /// Writes one regular purchase VAT entry from the incoming totals and returns the ledger part
    /// used. The part is created per year when missing, and the ordinal comes from SljedeciRbrAsync
    /// for that part.
    /// </summary>
    private static async Task<int> UpisiKufAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s, string? taxOwner = null) {
        var tipFak=await DajTipFaktureAsync(cn,tr,"U",d);
        int dio=await DajIliKreirajDioAsync(cn,tr,"U",d,$"Automatski KUF {d.Datum:yyyy}");int rbr=await SljedeciRbrAsync(cn,tr,"U",d,dio);
        // The split uses absolute values: a PdvProc of zero or less makes all input VAT
        // deductible. Input VAT 17 with PdvProc 40 gives min(17, 6.80) = 6.80 deductible and 10.20
        // not.
        decimal od=s.PdvProc>0?Math.Min(Math.Abs(s.Pretporez),R2(Math.Abs(s.Pretporez)*s.PdvProc/100)):Math.Abs(s.Pretporez);decimal ne=R2(Math.Max(0,Math.Abs(s.Pretporez)-od));
        // The original sign comes back here, so credit notes store negative deductible and
        // non-deductible parts.
        if(s.Pretporez<0){od=-od;ne=-ne;}
        // The supplier's invoice number is used unless it is blank or the document is type 101
        // with a used-vehicle record. Otherwise a number is built from object type, object code,
        // document type and number.
        string brFak=!string.IsNullOrWhiteSpace(d.BrFak) && !(d.PolovnoVozilo!=null && d.TipDok==101)?d.BrFak.Trim():$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
        const string sql=@"INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM,talriNix_RobniDokument)
VALUES('U',@o,@s,@dio,@r,@tf,@df,@bf,@tk,@sk,@os,@pdv,@sa,@od,@ne,@dat,@owner)";
        await using var cmd=new SqlCommand(sql,cn,tr);
        // Base is purchase value less input VAT, and gross is the purchase value. The invoice date
        // comes from FakDat, while DATUM takes the document date.
        cmd.Parameters.AddWithValue("@owner",taxOwner ?? KufKifVlasnik(d));cmd.Parameters.AddWithValue("@o",d.TipObj);cmd.Parameters.AddWithValue("@s",d.SifObj);cmd.Parameters.AddWithValue("@dio",dio);cmd.Parameters.AddWithValue("@r",rbr);cmd.Parameters.AddWithValue("@tf",tipFak);cmd.Parameters.AddWithValue("@df",d.FakDat);cmd.Parameters.AddWithValue("@bf",brFak);cmd.Parameters.AddWithValue("@tk",d.TipKom);cmd.Parameters.AddWithValue("@sk",d.KomitId);cmd.Parameters.AddWithValue("@os",R2(s.Fi-s.Pretporez));cmd.Parameters.AddWithValue("@pdv",R2(s.Pretporez));cmd.Parameters.AddWithValue("@sa",R2(s.Fi));cmd.Parameters.AddWithValue("@od",R2(od));cmd.Parameters.AddWithValue("@ne",ne);cmd.Parameters.AddWithValue("@dat",d.Datum);
        await cmd.ExecuteNonQueryAsync();
        return dio;
    }
}
