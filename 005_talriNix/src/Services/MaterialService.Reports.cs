/*
 * Builds stock reports for one warehouse, chosen by tipMag and magId, as DataTables, posts the
 * results of an inventory count as documents, and reads and creates rows in dbo.Tarife. Every
 * method except GetMaterialTariffsAsync first calls ModuleAccess.DemandAsync for the "Materijalno"
 * module, with View for reports and Edit for writes. Most reports open their own connection and
 * run a parameterized query over KarticaMaterijala joined to DokumentMaterijal, taking
 * KOLICINA*MULT as the signed quantity. Date limits use only the date part, and the end day counts
 * in full because the query compares with DATEADD(day,1,...). The current-stock report reuses
 * GetItemsAsync instead of SQL.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

public sealed partial class MaterialService
{
    /// <summary>
    /// First records the whole count through CreateStockInventoryDocumentAsync, then splits lines
    /// by Razlika into an increase document of type 3 and a decrease document of type 53. A
    /// difference within ±0.0005 goes into neither. For example, Razlika 2.5 becomes a type 3 line
    /// with Kolicina 2.5, -1.2 becomes a type 53 line with Kolicina 1.2, and 0.0003 is dropped.
    /// </summary>
    public async Task PostInventoryDifferencesAsync(string tipMag, int magId, IEnumerable<MaterialInventoryLine> lines, DateTime date)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit, tipMag, magId);
        // Materialized once because the lines are passed on and then filtered twice.
        var all=lines.ToList();
        await CreateStockInventoryDocumentAsync(tipMag,magId,date,all);
        var inc=all.Where(x=>x.Razlika>0.0005m).Select(x=>new MaterialDocumentLine{TipMat="M",MatId=x.MatId,Naziv=x.Naziv,Jmj=x.Jmj,Kolicina=x.Razlika,Cijena=x.Cijena}).ToList();
        // Math.Abs makes both drafts carry positive quantities, so only the document type tells
        // the two apart.
        var dec=all.Where(x=>x.Razlika<-0.0005m).Select(x=>new MaterialDocumentLine{TipMat="M",MatId=x.MatId,Naziv=x.Naziv,Jmj=x.Jmj,Kolicina=Math.Abs(x.Razlika),Cijena=x.Cijena}).ToList();
        // Each difference document is created only when it has lines, so a count with no
        // differences posts just the inventory document.
        if(inc.Count>0)await CreateDocumentAsync(new MaterialDocumentDraft{TipMag=tipMag,MagId=magId,TipDok=3,Datum=date,TipKom="-",KomitId=0,Opis="Višak po popisu",PozivDatum=date,Lines=inc},null);
        if(dec.Count>0)await CreateDocumentAsync(new MaterialDocumentDraft{TipMag=tipMag,MagId=magId,TipDok=53,Datum=date,TipKom="-",KomitId=0,Opis="Manjak / otpis po popisu",PozivDatum=date,Lines=dec},null);
    }

    /// <summary>
    /// Status checks a negative balance before the minimum, so Stanje -1 with Minimum 5 gives
    /// NEGATIVNO. Stanje 3 with Minimum 5 gives ISPOD MIN. A Minimum of 0 never triggers ISPOD MIN.
    /// </summary>
    public async Task<DataTable> GetStockReportAsync(string tipMag, int magId)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var dt=new DataTable();dt.Columns.Add("Šifra",typeof(int));dt.Columns.Add("Naziv");dt.Columns.Add("JMJ");dt.Columns.Add("Stanje",typeof(decimal));dt.Columns.Add("Prosj. NC",typeof(decimal));dt.Columns.Add("Vrijednost",typeof(decimal));dt.Columns.Add("Minimum",typeof(decimal));dt.Columns.Add("Status");
        var items=await GetItemsAsync(tipMag,magId,"");
        // Math.Round on decimal rounds half to even: Stanje 3 at Cijena 1.255 is 3.765 and is
        // stored as 3.76.
        foreach(var x in items){string status=x.Stanje<0?"NEGATIVNO":x.MinKolicina>0&&x.Stanje<x.MinKolicina?"ISPOD MIN.":"OK";dt.Rows.Add(x.Sifra,x.Naziv,x.Jmj,x.Stanje,x.Cijena,Math.Round(x.Stanje*x.Cijena,2),x.MinKolicina,status);}
        return dt;
    }

    public async Task<DataTable> GetStockOnDateReportAsync(string tipMag,int magId,DateTime date)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var dt=new DataTable();dt.Columns.Add("Šifra",typeof(int));dt.Columns.Add("Materijal");dt.Columns.Add("JMJ");dt.Columns.Add("Količina",typeof(decimal));dt.Columns.Add("Cijena",typeof(decimal));dt.Columns.Add("Vrijednost",typeof(decimal));
        await using var cn=CreateConnection();await cn.OpenAsync();
        // Q sums signed movements dated up to and including @dt. P is the CIJENA of the latest
        // card row on or before that date, ordered by date, BRDOK and RBR descending, and falls
        // back to Materijal.CIJENA when no such row exists. The LEFT JOINs keep materials that
        // have no card rows; for them Q is 0.
        const string sql="SELECT M.SIFRA,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),CAST(ISNULL(SUM(CASE WHEN D.DATUM<DATEADD(day,1,@dt) THEN K.KOLICINA*K.MULT ELSE 0 END),0) AS decimal(19,3)) Q,\r\nCAST(ISNULL((SELECT TOP 1 K2.CIJENA FROM KarticaMaterijala K2 JOIN DokumentMaterijal D2 ON D2.TIPMAG=K2.TIPMAG AND D2.MAGID=K2.MAGID AND D2.TIPDOK=K2.TIPDOK AND D2.BRDOK=K2.BRDOK WHERE K2.TIPMAG=@tm AND K2.MAGID=@mi AND K2.TIPMAT='M' AND K2.MATID=M.SIFRA AND D2.DATUM<DATEADD(day,1,@dt) ORDER BY D2.DATUM DESC,K2.BRDOK DESC,K2.RBR DESC),ISNULL(M.CIJENA,0)) AS decimal(19,4)) P\r\nFROM Materijal M LEFT JOIN KarticaMaterijala K ON K.TIPMAT='M' AND K.MATID=M.SIFRA AND K.TIPMAG=@tm AND K.MAGID=@mi LEFT JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE M.TIP='M' GROUP BY M.SIFRA,M.NAZIV,M.JMJ,M.CIJENA ORDER BY M.NAZIV,M.SIFRA";
        // Rows whose quantity is within ±0.0005 are dropped, so materials with no balance on that
        // date are left out.
        await using var cm=new SqlCommand(sql,cn);cm.Parameters.AddWithValue("@tm",tipMag);cm.Parameters.AddWithValue("@mi",magId);cm.Parameters.AddWithValue("@dt",date.Date);await using var r=await cm.ExecuteReaderAsync();while(await r.ReadAsync()){var q=Convert.ToDecimal(r[3]);var p=Convert.ToDecimal(r[4]);if(Math.Abs(q)<0.0005m) continue;dt.Rows.Add(Convert.ToInt32(r[0]),r[1]?.ToString()??"",r[2]?.ToString()??"",q,p,Math.Round(q*p,2));}
        return dt;
    }

    public async Task<DataTable> GetTurnoverReportAsync(string tipMag,int magId,DateTime from,DateTime to)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var dt=new DataTable();dt.Columns.Add("Šifra",typeof(int));dt.Columns.Add("Materijal");dt.Columns.Add("JMJ");dt.Columns.Add("Početno",typeof(decimal));dt.Columns.Add("Ulaz",typeof(decimal));dt.Columns.Add("Izlaz",typeof(decimal));dt.Columns.Add("Završno",typeof(decimal));dt.Columns.Add("Prosj. NC",typeof(decimal));dt.Columns.Add("Vrijednost",typeof(decimal));
        await using var cn=CreateConnection();await cn.OpenAsync();
        // POC sums everything before @od. ULAZ sums positive movements inside the range. IZLAZ
        // sums negative movements inside the range, negated so it is positive. Movements after
        // @do, and card rows with no matching document (D.DATUM NULL), fall into none of the
        // three. The price is the current CIJENA from MaterijalKolicina, or 0 when that row is
        // missing, not a price as of the range.
        const string sql="SELECT M.SIFRA,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),\r\nSUM(CASE WHEN D.DATUM<@od THEN K.KOLICINA*K.MULT ELSE 0 END) POC,\r\nSUM(CASE WHEN D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND K.KOLICINA*K.MULT>0 THEN K.KOLICINA*K.MULT ELSE 0 END) ULAZ,\r\nSUM(CASE WHEN D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND K.KOLICINA*K.MULT<0 THEN -(K.KOLICINA*K.MULT) ELSE 0 END) IZLAZ,\r\nISNULL(MK.CIJENA,0) CIJENA\r\nFROM Materijal M LEFT JOIN KarticaMaterijala K ON K.TIPMAT='M' AND K.MATID=M.SIFRA AND K.TIPMAG=@tm AND K.MAGID=@mi LEFT JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK LEFT JOIN MaterijalKolicina MK ON MK.TIPMAG=@tm AND MK.MAGID=@mi AND MK.TIPMAT='M' AND MK.MATID=M.SIFRA WHERE M.TIP='M' GROUP BY M.SIFRA,M.NAZIV,M.JMJ,MK.CIJENA ORDER BY M.NAZIV,M.SIFRA";
        await using var cm=new SqlCommand(sql,cn);cm.Parameters.AddWithValue("@tm",tipMag);cm.Parameters.AddWithValue("@mi",magId);cm.Parameters.AddWithValue("@od",from.Date);cm.Parameters.AddWithValue("@do",to.Date);await using var r=await cm.ExecuteReaderAsync();
        // Završno is poc+ulaz-izlaz. For example, 10+5-3 gives 12, and at Prosj. NC 2.50 its value
        // is 30.00. A material is skipped only when it has neither an opening balance nor any
        // movement in the range.
        while(await r.ReadAsync()){var poc=Convert.ToDecimal(r[3]);var ulaz=Convert.ToDecimal(r[4]);var izlaz=Convert.ToDecimal(r[5]);var q=poc+ulaz-izlaz;var nc=Convert.ToDecimal(r[6]);if(Math.Abs(poc)+Math.Abs(ulaz)+Math.Abs(izlaz)<0.0005m) continue;dt.Rows.Add(Convert.ToInt32(r[0]),r[1]?.ToString()??"",r[2]?.ToString()??"",poc,ulaz,izlaz,q,nc,Math.Round(q*nc,2));}
        return dt;
    }

    public async Task<DataTable> GetMovementReportAsync(string tipMag,int magId,DateTime from,DateTime to,string mode)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var dt=new DataTable();dt.Columns.Add("Datum",typeof(DateTime));dt.Columns.Add("Dokument");dt.Columns.Add("Broj",typeof(int));dt.Columns.Add("Partner / odredište");dt.Columns.Add("Šifra",typeof(int));dt.Columns.Add("Materijal");dt.Columns.Add("JMJ");dt.Columns.Add("Količina",typeof(decimal));dt.Columns.Add("NC",typeof(decimal));dt.Columns.Add("Vrijednost",typeof(decimal));
        // Only these literal fragments reach the SQL text. Any other mode, including null, falls
        // to 1=1 and lists every movement in the range.
        string where=mode switch{"IN"=>"K.KOLICINA*K.MULT>0","OUT"=>"K.KOLICINA*K.MULT<0","OPENING"=>"K.TIPDOK=0","SURPLUS"=>"K.TIPDOK=3","WRITE_OFF"=>"K.TIPDOK=53","CORRECTION"=>"K.TIPDOK=4","RN"=>"K.TIPDOK=81","TRANSFER"=>"K.TIPDOK=51 AND D.OPIS LIKE 'Prenos materijala%'",_=>"1=1"};
        await using var cn=CreateConnection();await cn.OpenAsync();
        // The inner join to DokumentMaterijal leaves out card rows without a document. The partner
        // column shows Komitenti.NAZ1 when it is non-empty and otherwise the document's OPIS.
        // Količina is the stored KOLICINA, without MULT applied.
        string sql="SELECT D.DATUM,K.TIPDOK,K.BRDOK,CASE WHEN ISNULL(C.NAZ1,'')<>'' THEN C.NAZ1 ELSE ISNULL(D.OPIS,'') END,M.SIFRA,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),K.KOLICINA,K.CIJENA,K.VRIJEDNOST FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK LEFT JOIN Materijal M ON M.TIP=K.TIPMAT AND M.SIFRA=K.MATID LEFT JOIN Komitenti C ON C.TIP=D.TIPKOM AND C.SIFRA=D.KOMITID WHERE K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPMAT='M' AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND "+where+" ORDER BY D.DATUM,K.TIPDOK,K.BRDOK,K.RBR";
        // The Dokument column holds the name that MaterialDocumentTypes.Name returns for the
        // TIPDOK number, not the number itself.
        await using var cm=new SqlCommand(sql,cn);cm.Parameters.AddWithValue("@tm",tipMag);cm.Parameters.AddWithValue("@mi",magId);cm.Parameters.AddWithValue("@od",from.Date);cm.Parameters.AddWithValue("@do",to.Date);await using var r=await cm.ExecuteReaderAsync();while(await r.ReadAsync())dt.Rows.Add(Convert.ToDateTime(r[0]),MaterialDocumentTypes.Name(Convert.ToInt32(r[1])),Convert.ToInt32(r[2]),r[3]?.ToString()??"",Convert.ToInt32(r[4]),r[5]?.ToString()??"",r[6]?.ToString()??"",Convert.ToDecimal(r[7]),Convert.ToDecimal(r[8]),Convert.ToDecimal(r[9]));
        return dt;
    }
    public async Task<DataTable> GetInvoiceReportAsync(string tipMag,int magId,DateTime from,DateTime to)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var dt=new DataTable();dt.Columns.Add("Datum",typeof(DateTime));dt.Columns.Add("Faktura",typeof(int));dt.Columns.Add("Kupac");dt.Columns.Add("Osnovica",typeof(decimal));dt.Columns.Add("PDV",typeof(decimal));dt.Columns.Add("Ukupno",typeof(decimal));dt.Columns.Add("Knjiženo");dt.Columns.Add("KIF");dt.Columns.Add("Fiskalni broj");
        // Awaited before the query, which joins dbo.talriNix_MaterijalFakturaStavke and
        // dbo.talriNix_MaterijalDokMeta.
        await new MaterialAccountingService().EnsureSchemaAsync();
        await using var cn=CreateConnection();await cn.OpenAsync();
        // Line prices include tax, so the base is backed out: 2 × 11.70 at 17% gives Ukupno 23.40,
        // Osnovica 23.40*100/117 = 20.00, and PDV 3.40. U_KIF is 1 when KufKifKartica has a TIP
        // 'I' row whose BRFAK is TIPMAG, MAGID, '/101-' and BRDOK concatenated, e.g. tipMag "A",
        // magId 2, BRDOK 15 gives "A2/101-15". The fiscal number prefers the meta row, then
        // FISKRACUN when it is positive, then an empty string. An invoice with no item rows still
        // appears, with zero amounts.
        const string sql="SELECT D.DATUM,D.BRDOK,ISNULL(K.NAZ1,''),\r\nISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV*100.0/(100.0+F.PDVStopa)),0) Osnovica,\r\nISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV)-SUM(F.Kolicina*F.ProdajnaCijenaSaPDV*100.0/(100.0+F.PDVStopa)),0) PDV,\r\nISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV),0) Ukupno,D.KNJIZENO,\r\nCASE WHEN EXISTS(SELECT 1 FROM KufKifKartica X WHERE X.TIP='I' AND X.BRFAK=D.TIPMAG+CAST(D.MAGID AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20))) THEN 1 ELSE 0 END U_KIF,\r\nISNULL(M.FiskalniBroj,CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END) FiskalniBroj\r\nFROM DokumentMaterijal D\r\nLEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=D.KOMITID\r\nLEFT JOIN dbo.talriNix_MaterijalFakturaStavke F ON F.TIPMAG=D.TIPMAG AND F.MAGID=D.MAGID AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK\r\nLEFT JOIN dbo.talriNix_MaterijalDokMeta M ON M.TIPMAG=D.TIPMAG AND M.MAGID=D.MAGID AND M.TIPDOK=D.TIPDOK AND M.BRDOK=D.BRDOK\r\nWHERE D.TIPMAG=@tm AND D.MAGID=@mi AND D.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)\r\nGROUP BY D.DATUM,D.BRDOK,K.NAZ1,D.KNJIZENO,D.TIPMAG,D.MAGID,D.FISKRACUN,M.FiskalniBroj ORDER BY D.DATUM,D.BRDOK";
        await using var cm=new SqlCommand(sql,cn);cm.Parameters.AddWithValue("@tm",tipMag);cm.Parameters.AddWithValue("@mi",magId);cm.Parameters.AddWithValue("@od",from.Date);cm.Parameters.AddWithValue("@do",to.Date);
        // KNJIZENO and the KIF flag are each shown as DA when non-zero and as NE otherwise.
        await using var r=await cm.ExecuteReaderAsync();while(await r.ReadAsync())dt.Rows.Add(Convert.ToDateTime(r[0]),Convert.ToInt32(r[1]),r[2]?.ToString()??"",Convert.ToDecimal(r[3]),Convert.ToDecimal(r[4]),Convert.ToDecimal(r[5]),Convert.ToInt32(r[6])!=0?"DA":"NE",Convert.ToInt32(r[7])!=0?"DA":"NE",r[8]?.ToString()??"");
        return dt;
    }

    /// <summary>
    /// Does not call DemandAsync. It returns an empty list instead of throwing when the Tarife
    /// table is absent, and trims the text values it reads.
    /// </summary>
    public async Task<List<talriNix.Views.MaterialItemEditWindow.MaterialTariffChoice>> GetMaterialTariffsAsync()
    {
        var list=new List<talriNix.Views.MaterialItemEditWindow.MaterialTariffChoice>();
        await using var cn=CreateConnection();await cn.OpenAsync();
        if(!await TableExistsAsync(cn,"Tarife"))return list;
        await using var cm=new SqlCommand("SELECT SIFTAR,ISNULL(TAR,''),ISNULL(OPIS,''),ISNULL(PPP,0) FROM dbo.Tarife ORDER BY SIFTAR",cn);
        await using var r=await cm.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new talriNix.Views.MaterialItemEditWindow.MaterialTariffChoice{Sifra=Convert.ToInt32(r[0]),Oznaka=r[1]?.ToString()?.Trim()??"",Naziv=r[2]?.ToString()?.Trim()??"",Pdv=Convert.ToDecimal(r[3])});
        return list;
    }

    public async Task<talriNix.Views.MaterialItemEditWindow.MaterialTariffChoice> CreateMaterialTariffAsync(string oznaka,string naziv,decimal pdv)
    {
        // The access check passes null for both warehouse arguments because a tariff is not tied
        // to a warehouse.
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit, null, null);
        oznaka=(oznaka??"").Trim();naziv=(naziv??"").Trim();
        if(string.IsNullOrWhiteSpace(naziv))throw new InvalidOperationException("Naziv tarife je obavezan.");
        if(pdv<0||pdv>100)throw new InvalidOperationException("PDV stopa mora biti između 0 i 100.");
        await using var cn=CreateConnection();await cn.OpenAsync();
        if(!await TableExistsAsync(cn,"Tarife"))throw new InvalidOperationException("Tabela Tarife ne postoji u poslovnoj bazi.");
        // The Serializable transaction, together with UPDLOCK,HOLDLOCK on the MAX read, holds the
        // lock until commit. Two concurrent calls therefore cannot both read the same next SIFTAR
        // and insert the same value.
        await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            int id;
            await using(var q=new SqlCommand("SELECT ISNULL(MAX(CAST(SIFTAR AS int)),0)+1 FROM dbo.Tarife WITH(UPDLOCK,HOLDLOCK)",cn,tx))
                id=Convert.ToInt32(await q.ExecuteScalarAsync());
            // The next number is MAX+1, so when MAX is 32767 the call is refused with 32768 and
            // nothing is inserted.
            if(id>32767)throw new InvalidOperationException("Dosegnut je maksimalan broj tarifa.");
            // An empty code becomes "T" plus the new number, e.g. "T12". The code is then cut to 5
            // characters and the name to 50 characters.
            if(string.IsNullOrWhiteSpace(oznaka))oznaka="T"+id;
            if(oznaka.Length>5)oznaka=oznaka.Substring(0,5);
            if(naziv.Length>50)naziv=naziv.Substring(0,50);
            // Only SIFTAR, TAR, OPIS and PPP come from the caller; every other column gets the
            // fixed values written in this statement.
            await using var ins=new SqlCommand("INSERT dbo.Tarife(SIFTAR,TAR,OPIS,KONTO,KONTOOB,PPP,PPU,FISKID,ZIROPPP,ZIROPPU,TIPANAL,ANALITIKA,SYNC) VALUES(@s,@t,@o,'3','3',@p,0,1,N'-',N'-','-',0,0)",cn,tx);
            ins.Parameters.AddWithValue("@s",id);ins.Parameters.AddWithValue("@t",oznaka);ins.Parameters.AddWithValue("@o",naziv);ins.Parameters.AddWithValue("@p",pdv);await ins.ExecuteNonQueryAsync();
            await tx.CommitAsync();
            // Returns the trimmed, shortened or generated values exactly as they were inserted,
            // not the caller's original arguments.
            return new talriNix.Views.MaterialItemEditWindow.MaterialTariffChoice{Sifra=id,Oznaka=oznaka,Naziv=naziv,Pdv=pdv};
        }
        catch{await tx.RollbackAsync();throw;}
    }
}
