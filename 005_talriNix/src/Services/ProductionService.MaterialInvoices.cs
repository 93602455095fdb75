/*
 * Reads material documents from SQL Server and builds several views from them: invoice archive
 * rows and a full invoice model for document type 101, transfer archive rows for type 51, and
 * production dashboard totals. Each method opens its own connection. The invoice readers call
 * MaterialAccountingService.EnsureSchemaAsync before they join the dbo.talriNix_ item and meta
 * tables. Fiscalizing an existing invoice loads it through GetMaterialInvoiceAsync and passes the
 * result to FiscalizeProductionInvoiceAsync. Every date filter covers whole days from the start
 * date through the end of the end date.
 */
using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
     /// <summary>
     /// Sums each invoice's lines from the stored gross prices. Net is
     /// quantity*gross*100/(100+rate). For example, quantity 2 at 11.70 with a rate of 17 gives
     /// gross 23.40, net 20.00 and VAT 3.40. Invoices with no lines still appear, with zero totals
     /// through ISNULL. U_Kif is set when KufKifKartica has a TIP 'I' row whose BRFAK is
     /// TIPMAG+MAGID+"/101-"+BRDOK, such as "M3/101-45". The fiscal number comes from the meta row,
     /// or from a positive FISKRACUN, or is empty.
     /// </summary>
     public async Task<List<MaterialInvoiceArchiveRow>> GetMaterialInvoiceArchiveAsync(string tip, int magId, DateTime from, DateTime to)
    {
        await new MaterialAccountingService().EnsureSchemaAsync();
        var list=new List<MaterialInvoiceArchiveRow>();
        await using var cn=CreateConnection();
        await cn.OpenAsync();
        // DATUM < @do plus one day keeps rows from any time on the last day. Results are newest
        // first.
        const string sql="SELECT D.BRDOK,D.DATUM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV*100.0/(100.0+F.PDVStopa)),0),ISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV)-SUM(F.Kolicina*F.ProdajnaCijenaSaPDV*100.0/(100.0+F.PDVStopa)),0),ISNULL(SUM(F.Kolicina*F.ProdajnaCijenaSaPDV),0),D.KNJIZENO,D.BRNALDOK,CASE WHEN EXISTS(SELECT 1 FROM KufKifKartica X WHERE X.TIP='I' AND X.BRFAK=D.TIPMAG+CAST(D.MAGID AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20))) THEN 1 ELSE 0 END,ISNULL(M.FiskalniBroj,CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END) FROM DokumentMaterijal D LEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=D.KOMITID LEFT JOIN dbo.talriNix_MaterijalFakturaStavke F ON F.TIPMAG=D.TIPMAG AND F.MAGID=D.MAGID AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK LEFT JOIN dbo.talriNix_MaterijalDokMeta M ON M.TIPMAG=D.TIPMAG AND M.MAGID=D.MAGID AND M.TIPDOK=D.TIPDOK AND M.BRDOK=D.BRDOK WHERE D.TIPMAG=@t AND D.MAGID=@s AND D.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY D.BRDOK,D.DATUM,D.KOMITID,K.NAZ1,D.KNJIZENO,D.BRNALDOK,D.TIPMAG,D.MAGID,D.FISKRACUN,M.FiskalniBroj ORDER BY D.DATUM DESC,D.BRDOK DESC";
        await using var c=new SqlCommand(sql,cn);
        // Only the date parts are sent, so any time of day in from or to is ignored.
        c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",magId);c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync()) list.Add(new MaterialInvoiceArchiveRow{BrDok=Convert.ToInt32(r[0]),Datum=Convert.ToDateTime(r[1]),KupacSifra=Convert.ToInt32(r[2]),Kupac=r[3]?.ToString()??"",Osnovica=Convert.ToDecimal(r[4]),Pdv=Convert.ToDecimal(r[5]),Ukupno=Convert.ToDecimal(r[6]),Knjizeno=Convert.ToInt32(r[7])!=0,BrNalGk=r[8]==DBNull.Value?null:Convert.ToInt32(r[8]),U_Kif=Convert.ToInt32(r[9])!=0,FiskalniBroj=r[10]?.ToString()??""});
        return list;
    }

    /// <summary>
    /// Builds the printable invoice in two queries: the header first, then the lines. The company
    /// name, address, place and ID come from the first four items of the LoadCompanyAsync result.
    /// When no meta row exists, payment defaults to "Virman" and the due period to 15.
    /// </summary>
    public async Task<GpInvoice> GetMaterialInvoiceAsync(string tip, int magId, int brDok)
    {
        await new MaterialAccountingService().EnsureSchemaAsync();
        await using var cn=CreateConnection();await cn.OpenAsync();
        var firm=await LoadCompanyAsync(cn,null);
        var inv=new GpInvoice{BrDok=brDok,TipObjGp=tip,SifObjGp=magId,VrstaIzvora="MAT",NazivSkladista=$"{tip}/{magId}",FirmaNaziv=firm.Item1,FirmaAdresa=firm.Item2,FirmaMjesto=firm.Item3,FirmaIdBroj=firm.Item4};
        const string hs="SELECT D.DATUM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(K.NAZ5,''),ISNULL(K.PDVBROJ,''),ISNULL(D.NAPOMENA,''),D.BRNALDOK,ISNULL(M.NacinPlacanja,'Virman'),ISNULL(M.RokPlacanja,15),ISNULL(M.FiskalniBroj,CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END),M.FiskalniDatum FROM DokumentMaterijal D LEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=D.KOMITID LEFT JOIN dbo.talriNix_MaterijalDokMeta M ON M.TIPMAG=D.TIPMAG AND M.MAGID=D.MAGID AND M.TIPDOK=D.TIPDOK AND M.BRDOK=D.BRDOK WHERE D.TIPMAG=@t AND D.MAGID=@s AND D.TIPDOK=101 AND D.BRDOK=@b";
        await using(var c=new SqlCommand(hs,cn))
        {
            c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",magId);c.Parameters.AddWithValue("@b",brDok);
            await using var r=await c.ExecuteReaderAsync();
            // A missing document number stops here, before any lines are read.
            if(!await r.ReadAsync())throw new InvalidOperationException("Faktura nije pronađena.");
            inv.Datum=Convert.ToDateTime(r[0]);inv.KupacSifra=Convert.ToInt32(r[1]);inv.KupacNaziv=r[2]?.ToString()??"";inv.KupacAdresa=r[3]?.ToString()??"";inv.KupacJib=r[4]?.ToString()??"";inv.Napomena=r[5]?.ToString()??"";inv.BrNalGk=r[6]==DBNull.Value?null:Convert.ToInt32(r[6]);inv.NacinPlacanja=r[7]?.ToString()??"Virman";inv.RokPlacanja=Convert.ToInt32(r[8]);inv.FiskalniBroj=r[9]?.ToString()??"";inv.FiskalniDatum=r[10]==DBNull.Value?null:Convert.ToDateTime(r[10]);
        }
        // Lines keep their RBR order. A material with no catalogue match gets an empty name and
        // the unit "KOM".
        const string ls="SELECT F.MATID,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,'KOM'),F.Kolicina,F.NabavnaCijena,F.ProdajnaCijenaSaPDV,F.PDVStopa FROM dbo.talriNix_MaterijalFakturaStavke F LEFT JOIN Materijal M ON M.TIP='M' AND M.SIFRA=F.MATID WHERE F.TIPMAG=@t AND F.MAGID=@s AND F.TIPDOK=101 AND F.BRDOK=@b ORDER BY F.RBR";
        // Cijena is the net unit price rounded to 4 places. Gross 11.70 at a rate of 17 becomes
        // 10.0000, and a zero or negative rate keeps the gross price as is.
        await using(var c=new SqlCommand(ls,cn)){c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",magId);c.Parameters.AddWithValue("@b",brDok);await using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync()){decimal pdv=Convert.ToDecimal(r[6]);decimal gross=Convert.ToDecimal(r[5]);inv.Stavke.Add(new GpInvoiceLine{SifRob=Convert.ToInt32(r[0]),Naziv=r[1]?.ToString()??"",Jmj=r[2]?.ToString()??"KOM",Kolicina=Convert.ToDecimal(r[3]),Nc=Convert.ToDecimal(r[4]),Cijena=pdv>0?Math.Round(gross*100m/(100m+pdv),4):gross,PdvStopa=pdv});}
        }
        return inv;
    }

    /// <summary>
    /// Refuses an invoice that already has a non-blank fiscal number and puts that number in the
    /// exception message. The request takes the partner, date, note and VAT flag from the loaded
    /// invoice, the payment name from the caller, and always uses a due period of 15, whatever the
    /// stored value. Returns whatever FiscalizeProductionInvoiceAsync returns.
    /// </summary>
    public async Task<string> FiscalizeExistingMaterialInvoiceAsync(string tip,int magId,int brDok,string paymentName)
    {
        var inv=await GetMaterialInvoiceAsync(tip,magId,brDok);
        if(!string.IsNullOrWhiteSpace(inv.FiskalniBroj))throw new InvalidOperationException("Faktura je već fiskalizovana. BF: "+inv.FiskalniBroj);
        var request=new ProductionFlowRequest{SourceKind="MAT",SourceType=tip,SourceId=magId,PartnerId=inv.KupacSifra,Datum=inv.Datum,NacinPlacanja=paymentName,Pdv=inv.Pdv>0,Napomena=inv.Napomena,RokPlacanja=15};
        return await FiscalizeProductionInvoiceAsync(request,brDok,inv);
    }

    /// <summary>
    /// The value of each transfer is the sum of VRIJEDNOST over its KarticaMaterijala rows, or 0
    /// when it has none. The partner is joined on the document's own TIPKOM instead of a fixed
    /// type.
    /// </summary>
    public async Task<List<MaterialTransferArchiveRow>> GetMaterialTransferArchiveAsync(string tip,int magId,DateTime from,DateTime to)
    {
        var list=new List<MaterialTransferArchiveRow>();
        await using var cn=CreateConnection();await cn.OpenAsync();
        const string sql="SELECT D.BRDOK,D.DATUM,D.TIPKOM,D.KOMITID,ISNULL(K.NAZ1,''),ISNULL(SUM(C.VRIJEDNOST),0),D.KNJIZENO,D.BRNALDOK,ISNULL(D.NAPOMENA,'') FROM DokumentMaterijal D LEFT JOIN KarticaMaterijala C ON C.TIPMAG=D.TIPMAG AND C.MAGID=D.MAGID AND C.TIPDOK=D.TIPDOK AND C.BRDOK=D.BRDOK LEFT JOIN Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID WHERE D.TIPMAG=@t AND D.MAGID=@s AND D.TIPDOK=51 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) GROUP BY D.BRDOK,D.DATUM,D.TIPKOM,D.KOMITID,K.NAZ1,D.KNJIZENO,D.BRNALDOK,D.NAPOMENA ORDER BY D.DATUM DESC,D.BRDOK DESC";
        await using var c=new SqlCommand(sql,cn);c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",magId);c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())list.Add(new MaterialTransferArchiveRow{BrDok=Convert.ToInt32(r[0]),Datum=Convert.ToDateTime(r[1]),IzSkladista=$"{tip}/{magId}",USkladiste=$"{r[2]}/{r[3]} - {r[4]}",Vrijednost=Convert.ToDecimal(r[5]),Knjizeno=Convert.ToInt32(r[6])!=0,BrNalGk=r[7]==DBNull.Value?null:Convert.ToInt32(r[7]),Napomena=r[8]?.ToString()??""});
        return list;
    }


    /// <summary>
    /// Fills the dashboard on one open connection. Order counts and closed-order cost cover the
    /// date range. Stock values are taken from whichever inventory tables exist, and a missing
    /// table leaves its value at the default. Sales cover type 101 goods documents in the range.
    /// </summary>
    public async Task<ProductionDashboardData> GetProductionDashboardAsync(DateTime from,DateTime to)
    {
        var data=new ProductionDashboardData();
        await using var cn=CreateConnection();await cn.OpenAsync();
        await using(var c=new SqlCommand("SELECT SUM(CASE WHEN Status='OTVOREN' THEN 1 ELSE 0 END),SUM(CASE WHEN Status='ZATVOREN' THEN 1 ELSE 0 END),ISNULL(SUM(CASE WHEN Status='ZATVOREN' THEN StvarniTrosak ELSE 0 END),0) FROM ProizvodnjaNalog WHERE Datum>=@od AND Datum<DATEADD(day,1,@do)",cn))
        {
            c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);
            await using var r=await c.ExecuteReaderAsync();
            if(await r.ReadAsync())
            {
                // SUM over no matching orders returns NULL, so each column is checked and falls
                // back to 0.
                data.OpenOrders=r.IsDBNull(0)?0:Convert.ToInt32(r[0]);
                data.ClosedOrders=r.IsDBNull(1)?0:Convert.ToInt32(r[1]);
                data.ProductionValue=r.IsDBNull(2)?0:Convert.ToDecimal(r[2]);
            }
        }

        // Settings are read only to filter the goods stock by TipObjGp.
        var settings=await GetSettingsAsync();
        if(await TableExistsAsync(cn,"MaterijalKolicina"))
        {
            // Material stock value is quantity times price over all rows, with no date filter.
            await using var c=new SqlCommand("SELECT ISNULL(SUM(KOLICINA*CIJENA),0) FROM MaterijalKolicina",cn);data.MaterialValue=Convert.ToDecimal(await c.ExecuteScalarAsync());
        }
        if(await TableExistsAsync(cn,"RobaKolicina"))
        {
            await using var c=new SqlCommand("SELECT ISNULL(SUM(KOLICINA*NC),0) FROM RobaKolicina WHERE TIPOBJ=@t",cn);c.Parameters.AddWithValue("@t",settings.TipObjGp);data.GpValue=Convert.ToDecimal(await c.ExecuteScalarAsync());
        }
        if(await TableExistsAsync(cn,"RobaDokument"))
        {
            // Sales value is quantity times price from the card rows of each type 101 document in
            // the range.
            await using var c=new SqlCommand("SELECT ISNULL(SUM(K.KOLICINA*K.CIJENA),0) FROM RobaDokument D JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK WHERE D.TIPDOK=101 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)",cn);c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);data.SalesValue=Convert.ToDecimal(await c.ExecuteScalarAsync());
        }
        // Groups closed-order cost by "yyyy-MM" labels, which sort chronologically as text. A
        // month with no orders produces no point, and open orders add 0 to their month.
        await using(var c=new SqlCommand("SELECT FORMAT(Datum,'yyyy-MM') M,ISNULL(SUM(CASE WHEN Status='ZATVOREN' THEN StvarniTrosak ELSE 0 END),0) P FROM ProizvodnjaNalog WHERE Datum>=@od AND Datum<DATEADD(day,1,@do) GROUP BY FORMAT(Datum,'yyyy-MM') ORDER BY M",cn))
        {
            c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);
            await using var r=await c.ExecuteReaderAsync();
            while(await r.ReadAsync())data.Monthly.Add(new ProductionChartPoint{Label=r[0]?.ToString()??"",Produced=Convert.ToDecimal(r[1])});
        }
        return data;
    }
}
