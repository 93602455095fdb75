/*
 * Links goods documents to their finance records while they are booked or unbooked, inside a
 * transaction the caller already holds. It covers guarding KIF and shared GK journal entries,
 * removing KUF/KIF ledger rows, booking dependent price-level documents, computing net purchase
 * totals and checking transfer pairs. Every method runs on the same connection and transaction, so
 * its range locks and deletes commit or roll back with the caller's work. KUF/KIF removal first
 * deletes rows tagged with the document's owner key. Only when none were tagged does it fall back
 * to untagged legacy rows matched by number, date and partner, and it refuses whenever that match
 * is not unique.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Data;using FinansWpf.Models;
namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Checks that no output-ledger (TIP 'I') row for this invoice number exists yet. UPDLOCK with
    /// HOLDLOCK keeps the checked key range locked until the transaction ends, so a concurrent
    /// booking cannot insert the same number between this check and the caller's insert.
    /// </summary>
    internal static async Task ProvjeriDaNemaNepovezanogKifAsync(SqlConnection cn, SqlTransaction tr, string tipObj, int sifObj, string broj)
    { await using var c=new SqlCommand("\nSELECT COUNT(*) FROM dbo.KufKifKartica WITH(UPDLOCK,HOLDLOCK)\nWHERE TIP='I' AND TIPOBJ=@o AND SIFOBJ=@s AND BRFAK=@b",cn,tr);
        c.Parameters.AddWithValue("@o",tipObj);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@b",broj);
        if(Convert.ToInt32(await c.ExecuteScalarAsync())>0)throw new InvalidOperationException("KIF već sadrži red za "+broj+". Provjeri postojeći zapis prije ponovnog knjiženja.");
    }

    private static async Task ZastitiZajednickiNalogAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,FinansijskiStatusDokumenta status)
    {
        // Retail invoices with no customer and no used vehicle share one daily journal entry, so
        // unbooking one of them alone is refused.
        if(d.TipObj=="M" && d.TipDok==101 && d.KomitId<=0 && d.PolovnoVozilo==null)
            throw new InvalidOperationException("Račun je knjižen kroz dnevni MP pazar. Pojedinačno rasknjižavanje bi zahvatilo zajednički nalog; koristi storno računa.");
        // A document without a GK journal number has nothing shared to protect.
        if(status.BrNalog is not int gk)return;
        // Counts other GK-booked documents on the same journal number. The NOT clause excludes
        // this document through the key parameters that PDoc adds.
        await using var cmd=new SqlCommand("\nSELECT COUNT(*) FROM dbo.DokumentFinansijskiStatus\nWHERE BRNAL=@n AND GK_KNJIZENO=1 AND NOT (TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b)",cn,tr);
        PDoc(cmd,d);cmd.Parameters.AddWithValue("@n",gk);
        if(Convert.ToInt32(await cmd.ExecuteScalarAsync())>0)throw new InvalidOperationException("GK nalog je povezan s drugim dokumentima. Pojedinačno rasknjižavanje nije moguće.");
    }

    private static async Task UkloniKufKifRedoveAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,FinansijskiStatusDokumenta status)
    {
        // Both the ledger part id and a KUF or KIF type must be present, otherwise there is no
        // reliable row to delete.
        if(status.KufKifId is not long dio || status.KufKifTip is not ("KUF"or"KIF")) throw new InvalidOperationException("KUF/KIF status nema važeću vezu. Potrebna je provjera evidencije.");
        // KUF rows are stored with TIP 'U' and KIF rows with TIP 'I'.
        string tip=status.KufKifTip=="KUF"?"U":"I";
        await using var cmd=new SqlCommand("\nDELETE dbo.KufKifKartica\nWHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio AND talriNix_RobniDokument=@owner;\nSELECT @@ROWCOUNT;",cn,tr);
        PDoc(cmd,d);cmd.Parameters.AddWithValue("@tip",tip);cmd.Parameters.AddWithValue("@dio",dio);cmd.Parameters.AddWithValue("@owner",KufKifVlasnik(d));
        // Zero deleted rows means the entries were written without an owner tag, so they are
        // looked up the legacy way.
        if(Convert.ToInt32(await cmd.ExecuteScalarAsync())==0) await UkloniLegacyKufKifAsync(cn,tr,d,tip,dio);
        // The part header is deleted only once no card rows remain under it, so a part shared with
        // other documents keeps its header.
        await using var zaglavlje=new SqlCommand("\nDELETE dbo.KufKifDokument WHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio\nAND NOT EXISTS(SELECT 1 FROM dbo.KufKifKartica WHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio)",cn,tr);
        PDoc(zaglavlje,d);zaglavlje.Parameters.AddWithValue("@tip",tip);zaglavlje.Parameters.AddWithValue("@dio",dio);
        await zaglavlje.ExecuteNonQueryAsync();
    }

    private static async Task UkloniLegacyKufKifAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,string tip,long dio)
    {
        // Import costs matter only for KUF on document type 1 without a used vehicle; otherwise
        // the list stays empty.
        var uvozni=tip=="U"&&d.TipDok==1&&d.PolovnoVozilo==null?await DajUvozneTroskoveAsync(cn,tr,d):new();
        var zapisi=new List<(string Broj,DateTime Datum,string TipKom,int Sifra)>();
        // A KIF document is expected to have written one row numbered with its owner key and dated
        // with the document date.
        if(tip=="I") zapisi.Add((KufKifVlasnik(d),d.Datum,d.TipKom,d.KomitId));
        else{if(!uvozni.Any(x=>x.DokVrsta=="JCI")) zapisi.Add((string.IsNullOrWhiteSpace(d.BrFak)?KufKifVlasnik(d):d.BrFak.Trim(),d.FakDat,d.TipKom,d.KomitId));
            // Each JCI row, and each separately booked cost not included in the JCI, adds a row.
            // Blank values fall back to the document's own: for example, DokVrsta "JCI" on BrDok
            // 45 gives the number "JCI-45".
            foreach(var row in uvozni.Where(x=>x.DokVrsta=="JCI"||(x.PosebanKuf&&!x.UJci)))
            zapisi.Add((string.IsNullOrWhiteSpace(row.Broj)?row.DokVrsta+"-"+d.BrDok:row.Broj,row.Datum,
                string.IsNullOrWhiteSpace(row.TipKom)?d.TipKom:row.TipKom,row.SifKom>0?row.SifKom:d.KomitId));}
        foreach(var(broj,datum,tipKom,sifra)in zapisi){
            // Only untagged rows are candidates, and they are locked so the later delete acts on
            // the row that was read.
            await using var read=new SqlCommand("\nSELECT RBR FROM dbo.KufKifKartica WITH(UPDLOCK,HOLDLOCK)\nWHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio AND talriNix_RobniDokument IS NULL\nAND BRFAK=@bf AND DATFAK=CONVERT(smalldatetime,@df) AND TIPKOM=@tk AND SIFKOM=@sk;\n",cn,tr);
            PDoc(read,d);read.Parameters.AddWithValue("@tip",tip);read.Parameters.AddWithValue("@dio",dio);read.Parameters.AddWithValue("@bf",broj);read.Parameters.AddWithValue("@df",datum);read.Parameters.AddWithValue("@tk",tipKom);read.Parameters.AddWithValue("@sk",sifra);
            int rbr;
            await using(var r=await read.ExecuteReaderAsync()){
                // Zero matches or a second match both throw, so exactly one row is deleted per
                // expected entry.
                if(!await r.ReadAsync())throw NejasnaKufKifVeza(broj);
                rbr=r.GetInt32(0);
                if(await r.ReadAsync())throw NejasnaKufKifVeza(broj);}
            // For KUF, another document could have produced an identical untagged row, which would
            // make the match ambiguous.
            if(tip=="U"&&await ImaDrugiLegacyKufDokumentAsync(cn,tr,d,dio,broj,datum,tipKom,sifra))
                throw NejasnaKufKifVeza(broj);
            // The delete targets the single RBR found and again requires the row to be untagged.
            await using var delete=new SqlCommand("\nDELETE dbo.KufKifKartica WHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio AND RBR=@rbr\nAND talriNix_RobniDokument IS NULL",cn,tr);
            PDoc(delete,d);delete.Parameters.AddWithValue("@tip",tip);delete.Parameters.AddWithValue("@dio",dio);delete.Parameters.AddWithValue("@rbr",rbr);await delete.ExecuteNonQueryAsync();}
    }

    /// <summary>
    /// Returns true when another booked document on the same KUF part could own the same untagged
    /// row. The first query checks headers; the second checks import-cost rows.
    /// </summary>
    private static async Task<bool> ImaDrugiLegacyKufDokumentAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,long dio,string broj,DateTime datum,string tipKom,int sifra)
    {
        // Documents that already have a row tagged with their own owner key, built as
        // TIPOBJ+SIFOBJ+'/'+TIPDOK+'-'+BRDOK, are skipped because their rows are not legacy.
        await using var cmd=new SqlCommand("\nSELECT COUNT(*) FROM dbo.DokumentFinansijskiStatus S\nJOIN dbo.RobaDokument D ON D.TIPOBJ=S.TIPOBJ AND D.SIFOBJ=S.SIFOBJ AND D.TIPDOK=S.TIPDOK AND D.BRDOK=S.BRDOK\nWHERE S.TIPOBJ=@o AND S.SIFOBJ=@s AND S.KUFKIF_TIP='KUF' AND S.KUFKIF_ID=@dio AND S.KUFKIF_KNJIZENO=1\n  AND NOT (S.TIPDOK=@t AND S.BRDOK=@b)\n  AND NOT EXISTS(SELECT 1 FROM dbo.KufKifKartica K WHERE K.TIP='U' AND K.TIPOBJ=S.TIPOBJ AND K.SIFOBJ=S.SIFOBJ\n    AND K.DIO=@dio AND K.talriNix_RobniDokument=RTRIM(S.TIPOBJ)+CONVERT(varchar(12),S.SIFOBJ)+'/'+CONVERT(varchar(5),S.TIPDOK)+'-'+CONVERT(varchar(12),S.BRDOK))\n  AND D.TIPKOM=@tk AND D.KOMITID=@sk AND D.BRFAK=@bf AND D.FAKDAT=CONVERT(smalldatetime,@df)",cn,tr);
        PDoc(cmd,d);cmd.Parameters.AddWithValue("@dio",dio);cmd.Parameters.AddWithValue("@bf",broj);cmd.Parameters.AddWithValue("@df",datum);
        cmd.Parameters.AddWithValue("@tk",tipKom);cmd.Parameters.AddWithValue("@sk",sifra);
        if(Convert.ToInt32(await cmd.ExecuteScalarAsync())>0)return true;
        // When the import-cost table does not exist in this database, only the header check
        // applies.
        await using var exists=new SqlCommand("SELECT OBJECT_ID('dbo.RobniDokumentTrosakKalkulacije','U')",cn,tr);
        if(await exists.ExecuteScalarAsync() is null or DBNull)return false;
        // Rebuilds in SQL the number, date, partner type and code that each cost row would have
        // produced, then compares them with the candidate row.
        await using var drugiTrosak=new SqlCommand("\nSELECT COUNT(*) FROM dbo.DokumentFinansijskiStatus S\nJOIN dbo.RobaDokument D ON D.TIPOBJ=S.TIPOBJ AND D.SIFOBJ=S.SIFOBJ AND D.TIPDOK=S.TIPDOK AND D.BRDOK=S.BRDOK\nJOIN dbo.RobniDokumentTrosakKalkulacije X ON X.TIPOBJ=S.TIPOBJ AND X.SIFOBJ=S.SIFOBJ AND X.TIPDOK=S.TIPDOK AND X.BRDOK=S.BRDOK\nWHERE S.TIPOBJ=@o AND S.SIFOBJ=@s AND S.TIPDOK=1 AND S.KUFKIF_TIP='KUF' AND S.KUFKIF_ID=@dio AND S.KUFKIF_KNJIZENO=1\n  AND NOT (S.TIPDOK=@t AND S.BRDOK=@b)\n  AND NOT EXISTS(SELECT 1 FROM dbo.KufKifKartica K WHERE K.TIP='U' AND K.TIPOBJ=S.TIPOBJ AND K.SIFOBJ=S.SIFOBJ\n    AND K.DIO=@dio AND K.talriNix_RobniDokument=RTRIM(S.TIPOBJ)+CONVERT(varchar(12),S.SIFOBJ)+'/'+CONVERT(varchar(5),S.TIPDOK)+'-'+CONVERT(varchar(12),S.BRDOK))\n  AND (X.DOKVRSTA='JCI' OR (ISNULL(X.POSEBAN_KUF,0)=1 AND ISNULL(X.UKLJUCEN_U_JCI,0)=0))\n  AND CASE WHEN ISNULL(X.SIFKOM,0)>0 THEN X.SIFKOM ELSE D.KOMITID END=@sk\n  AND CASE WHEN ISNULL(X.TIPKOM,'') IN ('','D') THEN 'K' ELSE X.TIPKOM END=@tk\n  AND ISNULL(NULLIF(LTRIM(RTRIM(X.BROJDOK)),''),ISNULL(X.DOKVRSTA,'FAKTURA')+'-'+CONVERT(varchar(12),S.BRDOK))=@bf\n  AND ISNULL(X.DATDOK,D.DATUM)=CONVERT(smalldatetime,@df)",cn,tr);
        // Parameters are cloned because a SqlParameter already held by one command's collection
        // cannot be added to another.
        foreach(SqlParameter p in cmd.Parameters)drugiTrosak.Parameters.Add(((ICloneable)p).Clone());
        return Convert.ToInt32(await drugiTrosak.ExecuteScalarAsync())>0;
    }

    private static InvalidOperationException NejasnaKufKifVeza(string broj)
        =>new InvalidOperationException("KUF/KIF red za "+broj+" nije jednoznačno povezan sa starim dokumentom. Provjeri evidenciju prije rasknjižavanja.");

    /// <summary>
    /// Finds booked price-level documents (types 30 and 31) that refer to the source document. A
    /// level document itself has no levels below it, so the result is empty for it.
    /// </summary>
    private static async Task<List<RobniDokument>> LinkedLevelsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument source)
    { var result=new List<RobniDokument>(); if(source.TipDok is 30 or 31)return result;
        await using var cmd=new SqlCommand("SELECT TIPDOK,BRDOK,DATUM FROM RobaNivelacijaDokument WITH(UPDLOCK,HOLDLOCK)\nWHERE TIPOBJ=@o AND SIFOBJ=@s AND POZIV=@p AND TIPDOK IN(30,31) AND ISNULL(KNJIZENO,0)=1",cn,tr);
        // The reference key has the form TipObj+SifObj/TipDok-BrDok; for example, M, 3, 1, 45
        // gives "M3/1-45".
        cmd.Parameters.AddWithValue("@o",source.TipObj);cmd.Parameters.AddWithValue("@s",source.SifObj);cmd.Parameters.AddWithValue("@p",$"{source.TipObj}{source.SifObj}/{source.TipDok}-{source.BrDok}");
        await using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync())result.Add(new(){TipObj=source.TipObj,SifObj=source.SifObj,TipDok=Convert.ToInt32(rd[0]),BrDok=Convert.ToInt32(rd[1]),Datum=Convert.ToDateTime(rd[2]),Knjizeno=true,TipKom="-",KomitId=0});return result;
    }
    private static async Task BookLinkedLevelsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument source)
    { foreach(var level in await LinkedLevelsAsync(cn,tr,source))
        { await ZakljucajStatusAsync(cn,tr,level); if((await DajStatusAsync(cn,tr,level)).GkKnjizeno)continue;
            // The new GK journal number is stored in the level's status and written into the audit
            // text.
            var sum=await DajNivelacijuAsync(cn,tr,level); int number=await UpisiGkNivelacijaAsync(cn,tr,level,sum);
            await SnimiStatusAsync(cn,tr,level,null,"",number,null); await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,level,Guid.NewGuid(),"KNJIŽI FIN","USPJEH","Automatska nivelacija uz "+source.TipDok+"-"+source.BrDok+"; GK "+number);} }
    private static async Task<UlazSum> DajNetoUlazSumAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    { var dutyRows=await DajUvozneTroskoveAsync(cn,tr,d);bool jci=dutyRows.Any(x=>x.DokVrsta=="JCI");
        // Input VAT is counted only for a VAT-registered document without JCI whose supplier is
        // not foreign.
        bool supplierVat=d.Pdv&&!jci&&!await KomitentJeInoAsync(cn,tr,d);
        // Lines come from the stock card, or from the pro-forma card when the stock card has no
        // lines for the document. The third sum extracts the tax contained in CIJENA: with CIJENA
        // 117 and a rate of 17, 117-117/1.17 = 17.
        await using var c=new SqlCommand("SELECT ISNULL(SUM(ROUND(K.KOLICINA*K.FC,2)),0),\r\n ISNULL(SUM(ROUND(K.KOLICINA*K.NC,2)),0),\r\n ISNULL(SUM(ROUND(K.KOLICINA*(K.CIJENA-K.CIJENA/(1+ISNULL(T.PPP,0)/100.0)),2)),0),\r\n ISNULL(SUM(ROUND(K.KOLICINA*K.FC*ISNULL(T.PPP,0)/100.0,2)),0),\r\n ISNULL(SUM(ROUND(K.KOLICINA*K.CIJENA,2)),0),ISNULL(KO.PROTUKONTO,'0'),ISNULL(KO.NAZ1,'')\r\nFROM dbo.RobaDokument D\r\nJOIN (\r\n SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB,KOLICINA,FC,NC,CIJENA FROM dbo.RobaKartica\r\n UNION ALL\r\n SELECT P.TIPOBJ,P.SIFOBJ,P.TIPDOK,P.BRDOK,P.SIFROB,P.KOLICINA,P.FC,P.NC,P.CIJENA\r\n FROM dbo.RobaKarticaPredracuna P WHERE NOT EXISTS(SELECT 1 FROM dbo.RobaKartica R WHERE R.TIPOBJ=P.TIPOBJ AND R.SIFOBJ=P.SIFOBJ AND R.TIPDOK=P.TIPDOK AND R.BRDOK=P.BRDOK)\r\n) K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK\r\nJOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID\r\nLEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID\r\nWHERE D.TIPOBJ=@o AND D.SIFOBJ=@s AND D.TIPDOK=@t AND D.BRDOK=@b GROUP BY KO.PROTUKONTO,KO.NAZ1",cn,tr);PDoc(c,d);
        // No lines means no grouped row is returned, which is treated as an error.
        await using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())throw new InvalidOperationException("Ne mogu izračunati neto kalkulaciju.");
        decimal net=D(r,0),nc=D(r,1),porez=D(r,2),pret=supplierVat?D(r,3):0,iznos=D(r,4);
        return FormirajNetoUlazSum(net,nc,porez,pret,iznos,r.GetString(5).Trim(),r.GetString(6).Trim());
    }
    /// <summary>
    /// For example, net 100, input VAT 17, NC 110, amount 140.40 and tax 20.40 give Fi from 117,
    /// Ruc from 10 (140.40-20.40-110) and Zt from 10 (110-100).
    /// </summary>
    private static UlazSum FormirajNetoUlazSum(decimal net,decimal nc,decimal porez,decimal pret,decimal iznos,string konto,string naziv)
    {var s=new UlazSum{Fi=R2(net+pret),Ni=nc,Porez=porez,Pretporez=pret,Iznos=iznos,KontoDob=konto,NazivKom=naziv,PdvProc=0};s.Ruc=R2(s.Iznos-s.Porez-s.Ni);s.Zt=R2(s.Ni-net);return s;}
    /// <summary>
    /// Reads eight consecutive columns starting at offset i: object type, object code, document
    /// type, number, date, partner type, partner code and booked flag.
    /// </summary>
    private static RobniDokument ProcitajStranuPrenosa(SqlDataReader r,int i)=>new(){TipObj=r.GetString(i).Trim(),SifObj=Convert.ToInt32(r[i+1]),TipDok=Convert.ToInt32(r[i+2]),BrDok=Convert.ToInt32(r[i+3]),Datum=r.GetDateTime(i+4),TipKom=r.GetString(i+5).Trim(),KomitId=Convert.ToInt32(r[i+6]),Knjizeno=Convert.ToBoolean(r[i+7])};
    /// <summary>
    /// The outgoing document and its linked receipt must agree on immediate GK booking, otherwise
    /// only one side of the transfer would reach the general ledger.
    /// </summary>
    private static async Task ProvjeriFinansijskiParAsync(SqlConnection cn,SqlTransaction tr,RobniDokument izlaz,RobniDokument prijem)
    {var a=await DajKonfigAsync(cn,tr,izlaz);bool izlazGk=GkPrenosa(a);
        var b=await DajKonfigAsync(cn,tr,prijem);if(izlazGk!=GkPrenosa(b))throw new InvalidOperationException("Za GK knjiženje prenosa uključi ODMAH i GK za izlaz i za povezani prijem.");
        static bool GkPrenosa(Konfig k)=>GkOdmah(k);}
}
