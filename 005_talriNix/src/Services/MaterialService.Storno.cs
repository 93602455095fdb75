/*
 * Reverses (stornos) booked material documents and offers two helpers: invoice unit prices for
 * import lines, and inventory count lines. CreateStornoDocumentAsync checks rights and document
 * kind. Then, in one serializable transaction, it checks the storno registry, reads the original
 * card lines and allocates a new document number. It inserts a header and negated card lines,
 * updating stock rows as it goes. Next it recomputes each touched material's stock from the card
 * through ReconcileMaterialStockAsync. It copies any import header and cost rows with negated
 * amounts and records the original-to-storno link. Only then does it commit, and any failure rolls
 * everything back.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

public sealed partial class MaterialService
{
    /// <summary>
    /// Recomputes one material's stock row from the full card history inside the caller's
    /// transaction. Quantity is SUM(KOLICINA*MULT) and the price is SUM(VRIJEDNOST*MULT)/quantity,
    /// rounded to 4 places. Example: a receipt of 10 worth 50 and a storno row of -4 worth -20,
    /// both MULT 1, give quantity 6, value 30 and price 5.0000. Only an existing MaterijalKolicina
    /// row is updated; a missing row stays missing.
    /// </summary>
    static async Task ReconcileMaterialStockAsync(SqlConnection cn, SqlTransaction tx, string tipMag, int magId, string tipMat, int matId)
    {
        // Količina i cijena u MaterijalKolicina su izvedena stanja.
        // KarticaMaterijala je jedini izvor istine nakon svakog knjiženja/storna/brisanja.
        decimal qty = 0, value = 0;
        using (var q = new SqlCommand(@"SELECT
 ISNULL(SUM(KOLICINA*MULT),0),
 ISNULL(SUM(VRIJEDNOST*MULT),0)
FROM dbo.KarticaMaterijala
WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m", cn, tx))
        {
            q.Parameters.AddWithValue("@tm", tipMag);
            q.Parameters.AddWithValue("@mi", magId);
            q.Parameters.AddWithValue("@t", tipMat);
            q.Parameters.AddWithValue("@m", matId);
            using var r = await q.ExecuteReaderAsync();
            // ISNULL makes both sums 0 when the material has no card rows, which then takes the
            // zero-quantity path below.
            if (await r.ReadAsync()) { qty = Convert.ToDecimal(r[0]); value = Convert.ToDecimal(r[1]); }
        }
        // The tolerance avoids division by zero or by a rounding residue; a near-zero quantity
        // yields 0 here.
        decimal avg = Math.Abs(qty) < 0.0000001m ? 0 : Math.Round(value / qty, 4);
        // The SQL CASE repeats the zero check so an emptied stock keeps its last price instead of
        // being overwritten with the 0 computed above.
        using var u = new SqlCommand(@"UPDATE dbo.MaterijalKolicina SET KOLICINA=@q,CIJENA=CASE WHEN ABS(@q)<0.0000001 THEN CIJENA ELSE @c END
WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m", cn, tx);
        u.Parameters.AddWithValue("@q", qty); u.Parameters.AddWithValue("@c", avg);
        u.Parameters.AddWithValue("@tm", tipMag); u.Parameters.AddWithValue("@mi", magId); u.Parameters.AddWithValue("@t", tipMat); u.Parameters.AddWithValue("@m", matId);
        await u.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Maps each import line's RBR to its invoice unit price: the allocated invoice value divided
    /// by that card line's quantity, rounded to 4 places. Example: value 120 over quantity 8 gives
    /// 15.0000. Lines with quantity 0 are left out, and if an RBR repeats, the last row read wins.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetImportOriginalPricesAsync(MaterialDocumentRow d)
    {
        var result = new Dictionary<int, decimal>();
        await new MaterialAccountingService().EnsureSchemaAsync();
        using var cn = CreateConnection(); await cn.OpenAsync();
        using var c = new SqlCommand(@"SELECT R.RBR,R.FakturnaVrijednost,K.KOLICINA FROM dbo.talriNix_MaterijalUvozRaspodjela R JOIN dbo.KarticaMaterijala K ON K.TIPMAG=R.TIPMAG AND K.MAGID=R.MAGID AND K.TIPDOK=R.TIPDOK AND K.BRDOK=R.BRDOK AND K.RBR=R.RBR WHERE R.TIPMAG=@tm AND R.MAGID=@mi AND R.TIPDOK=@td AND R.BRDOK=@bd", cn);
        c.Parameters.AddWithValue("@tm", d.TipMag); c.Parameters.AddWithValue("@mi", d.MagId); c.Parameters.AddWithValue("@td", d.TipDok); c.Parameters.AddWithValue("@bd", d.BrDok);
        using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            decimal q = Convert.ToDecimal(r[2]); if (q != 0) result[Convert.ToInt32(r[0])] = Math.Round(Convert.ToDecimal(r[1]) / q,4);
        }
        return result;
    }

    /// <summary>
    /// Creates an unbooked storno document of the same type in the same warehouse, with a new
    /// number and every card line negated. It returns a row describing that new header.
    /// </summary>
    public async Task<MaterialDocumentRow> CreateStornoDocumentAsync(MaterialDocumentRow original)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Create, original.TipMag, original.MagId);
        await new MaterialAccountingService().EnsureSchemaAsync();
        // Only booked documents can be reversed. Read-only types, invoices and transfers are
        // rejected here, and type 4 is rejected with its own message.
        if (!original.Knjizeno) throw new InvalidOperationException("Storno se radi samo za knjižen dokument.");
        if (MaterialDocumentTypes.IsReadonly(original.TipDok)||original.IsInvoice||original.IsTransfer) throw new InvalidOperationException("Ovaj tip dokumenta ima poseban storno tok.");
        if (original.TipDok==4) throw new InvalidOperationException("Ispravka vrijednosti se stornira novom suprotnom ispravkom vrijednosti.");
        // Serializable isolation keeps rows and ranges read by the duplicate check and stock reads
        // locked until commit or rollback.
        using var cn=CreateConnection();await cn.OpenAsync();using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try{
            // The registry's primary key on the original document means a second storno of the
            // same original fails on insert even if it got past the check below.
            using(var schema=new SqlCommand("IF OBJECT_ID('dbo.talriNix_MaterijalStorno','U') IS NULL CREATE TABLE dbo.talriNix_MaterijalStorno(TIPMAG char(1) NOT NULL,MAGID int NOT NULL,TIPDOK tinyint NOT NULL,BRDOK int NOT NULL,STORNO_BRDOK int NOT NULL,Datum datetime NOT NULL CONSTRAINT DF_talriNix_MatStornoDat DEFAULT(GETDATE()),CONSTRAINT PK_talriNix_MaterijalStorno PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK));",cn,tx))await schema.ExecuteNonQueryAsync();
            // An existing registry row means this document was already reversed; the message names
            // the earlier storno number.
            using(var c=new SqlCommand("SELECT STORNO_BRDOK FROM dbo.talriNix_MaterijalStorno WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd",cn,tx)){c.Parameters.AddWithValue("@tm",original.TipMag);c.Parameters.AddWithValue("@mi",original.MagId);c.Parameters.AddWithValue("@td",original.TipDok);c.Parameters.AddWithValue("@bd",original.BrDok);object? storno=await c.ExecuteScalarAsync();if(storno!=null)throw new InvalidOperationException($"Dokument je već storniran dokumentom {original.TipDok}/{Convert.ToInt32(storno)}.");}

            var lines=new List<(int Rbr,string TipMat,int MatId,decimal Qty,decimal Price,decimal Value,int Mult)>();
            // Lines are read in RBR order, and a null TIPMAT is treated as "M".
            using(var c=new SqlCommand("SELECT RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT FROM dbo.KarticaMaterijala WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd ORDER BY RBR",cn,tx)){c.Parameters.AddWithValue("@tm",original.TipMag);c.Parameters.AddWithValue("@mi",original.MagId);c.Parameters.AddWithValue("@td",original.TipDok);c.Parameters.AddWithValue("@bd",original.BrDok);using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())lines.Add((Convert.ToInt32(r[0]),(r[1]?.ToString()??"M").Trim(),Convert.ToInt32(r[2]),Convert.ToDecimal(r[3]),Convert.ToDecimal(r[4]),Convert.ToDecimal(r[5]),Convert.ToInt32(r[6])));}
            int br=await NextDocAsync(cn,tx,original.TipMag,original.MagId,original.TipDok);
            // Example: TipDok 1, BrDok 57 and an empty reference give "STORNO 1/57"; the result is
            // cut to 80 characters.
            string poz="STORNO "+(string.IsNullOrWhiteSpace(original.PozivNaBroj)?$"{original.TipDok}/{original.BrDok}":original.PozivNaBroj);
            if(poz.Length>80)poz=poz[..80];
            // The header is dated today and inserted unbooked (KNJIZENO 0), with payment fields
            // empty. The note names the original, and the VAT flag is stored as 1 or 0.
            using(var c=new SqlCommand("INSERT dbo.DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN) VALUES(@tm,@mi,@td,@bd,@tk,@ki,@dt,@op,@pz,@dt,0,@nap,NULL,NULL,NULL,0,NULL,NULL,NULL,0,@vat,0)",cn,tx)){c.Parameters.AddWithValue("@tm",original.TipMag);c.Parameters.AddWithValue("@mi",original.MagId);c.Parameters.AddWithValue("@td",original.TipDok);c.Parameters.AddWithValue("@bd",br);c.Parameters.AddWithValue("@tk",original.TipKom);c.Parameters.AddWithValue("@ki",original.KomitId);c.Parameters.AddWithValue("@dt",DateTime.Today);c.Parameters.AddWithValue("@op","STORNO: "+original.Opis);c.Parameters.AddWithValue("@pz",poz);c.Parameters.AddWithValue("@nap",$"Storno dokumenta {original.TipDok}/{original.BrDok}");c.Parameters.AddWithValue("@vat",original.Pdv?1:0);await c.ExecuteNonQueryAsync();}

            foreach(var l in lines)
            {
                // UPDLOCK and HOLDLOCK keep the stock row locked until the transaction ends, so
                // the availability check and the update below see the same quantity.
                decimal cq=0,cp=0;bool exists=false;using var g=new SqlCommand("SELECT KOLICINA,CIJENA FROM dbo.MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",cn,tx);g.Parameters.AddWithValue("@tm",original.TipMag);g.Parameters.AddWithValue("@mi",original.MagId);g.Parameters.AddWithValue("@t",l.TipMat);g.Parameters.AddWithValue("@m",l.MatId);
                using(var r=await g.ExecuteReaderAsync())if(await r.ReadAsync()){exists=true;cq=Convert.ToDecimal(r[0]);cp=Convert.ToDecimal(r[1]);}
                // Example: an original receipt of 10 with MULT 1 gives delta -10; with 6 left in
                // stock, 6-10=-4 is below the -0.0001 tolerance, so the storno is refused because
                // the material has since been used.
                decimal delta=-l.Mult*l.Qty;if(cq+delta<-0.0001m)throw new InvalidOperationException($"Nije moguće stornirati: materijal {l.MatId} je u međuvremenu utrošen. Stanje {cq:N3}, potrebno za storno {Math.Abs(delta):N3}.");
                // The new value is the old stock value plus the negated line value. Example: stock
                // 20 at price 5 (value 100), reversing quantity 10 worth 60, gives quantity 10,
                // value 40 and price 4.0000. At zero quantity the old price is kept.
                decimal vDelta=-l.Mult*l.Value,nq=cq+delta,nv=Math.Round(cq*cp+vDelta,4),np=Math.Abs(nq)<0.0000001m?cp:Math.Round(nv/nq,4);
                // The card row keeps the original RBR, MULT and price but negates quantity and
                // value, so in the MULT-weighted sums it cancels the original line. FC receives
                // the same price parameter.
                using(var p=new SqlCommand("INSERT dbo.KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@tm,@mi,@td,@bd,@r,@t,@m,@q,@c,@v,@x,@c)",cn,tx)){p.Parameters.AddWithValue("@tm",original.TipMag);p.Parameters.AddWithValue("@mi",original.MagId);p.Parameters.AddWithValue("@td",original.TipDok);p.Parameters.AddWithValue("@bd",br);p.Parameters.AddWithValue("@r",l.Rbr);p.Parameters.AddWithValue("@t",l.TipMat);p.Parameters.AddWithValue("@m",l.MatId);p.Parameters.AddWithValue("@q",-l.Qty);p.Parameters.AddWithValue("@c",l.Price);p.Parameters.AddWithValue("@v",-l.Value);p.Parameters.AddWithValue("@x",l.Mult);await p.ExecuteNonQueryAsync();}
                // Only an existing stock row is updated; these incremental figures are then
                // replaced by the reconciliation below.
                if(exists){using var u=new SqlCommand("UPDATE dbo.MaterijalKolicina SET KOLICINA=@q,CIJENA=@c WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",cn,tx);u.Parameters.AddWithValue("@q",nq);u.Parameters.AddWithValue("@c",np);u.Parameters.AddWithValue("@tm",original.TipMag);u.Parameters.AddWithValue("@mi",original.MagId);u.Parameters.AddWithValue("@t",l.TipMat);u.Parameters.AddWithValue("@m",l.MatId);await u.ExecuteNonQueryAsync();}
            }
            // Each distinct material is reconciled once, so the stock row ends up matching the
            // card totals, including the new storno rows.
            foreach(var stock in lines.Select(x=>new{x.TipMat,x.MatId}).Distinct())
                await ReconcileMaterialStockAsync(cn,tx,original.TipMag,original.MagId,stock.TipMat,stock.MatId);
            // Import data is copied only when the import table exists and the original has a
            // header row there. Raspodjela defaults to "VRIJEDNOST", and VezaPoziv is read but
            // discarded.
            if(await TableExistsAsync(cn, "talriNix_MaterijalUvoz",tx)){decimal fait=0,serv=0;string rasp="VRIJEDNOST";bool exists=false;using(var current=new SqlCommand("SELECT FakturnaVrijednost,ZavisniTroskovi,Raspodjela,ISNULL(VezaPoziv,'') FROM dbo.talriNix_MaterijalUvoz WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd",cn,tx)){current.Parameters.AddWithValue("@tm",original.TipMag);current.Parameters.AddWithValue("@mi",original.MagId);current.Parameters.AddWithValue("@td",original.TipDok);current.Parameters.AddWithValue("@bd",original.BrDok);using var r=await current.ExecuteReaderAsync();if(await r.ReadAsync()){exists=true;fait=Convert.ToDecimal(r[0]);serv=Convert.ToDecimal(r[1]);rasp=(r[2]?.ToString()??"VRIJEDNOST").Trim();_=(r[3]?.ToString()??"").Trim();}}
                if(exists)
                {
                    // The storno import header carries negated invoice value and dependent costs,
                    // linked through the storno reference.
                    using(var i=new SqlCommand("INSERT dbo.talriNix_MaterijalUvoz(TIPMAG,MAGID,TIPDOK,BRDOK,FakturnaVrijednost,ZavisniTroskovi,Raspodjela,VezaPoziv) VALUES(@tm,@mi,@td,@bd,@fv,@zt,@r,@vp)",cn,tx))
                    {i.Parameters.AddWithValue("@tm",original.TipMag);i.Parameters.AddWithValue("@mi",original.MagId);i.Parameters.AddWithValue("@td",original.TipDok);i.Parameters.AddWithValue("@bd",br);i.Parameters.AddWithValue("@fv",-fait);i.Parameters.AddWithValue("@zt",-serv);i.Parameters.AddWithValue("@r",rasp);i.Parameters.AddWithValue("@vp",poz);await i.ExecuteNonQueryAsync();}
                    using var current=new SqlCommand("SELECT RBR,Vrsta,ISNULL(BrojDok,''),Datum,TIPKOM,SIFKOM,Osnovica,PDV,UlaziUNabavnu,ISNULL(FinTipObj,''),ISNULL(FinTipDok,0),ISNULL(FinBrDok,0),ISNULL(FinKonto,'') FROM dbo.talriNix_MaterijalUvozTrosak WHERE TIPMAG=@tm AND MAGID=@mi AND TIPDOK=@td AND BRDOK=@bd ORDER BY RBR",cn,tx);
                    current.Parameters.AddWithValue("@tm",original.TipMag);current.Parameters.AddWithValue("@mi",original.MagId);current.Parameters.AddWithValue("@td",original.TipDok);current.Parameters.AddWithValue("@bd",original.BrDok);
                    // Cost rows are buffered and the reader closed before inserting, because the
                    // connection cannot run new commands while that reader is open.
                    var rows=new List<object[]>();using(var r=await current.ExecuteReaderAsync())while(await r.ReadAsync()){var v=new object[13];r.GetValues(v);rows.Add(v);}
                    foreach(var old in rows)
                    {
                        // The storno document number is cut to 40 characters.
                        string broj="STORNO "+old[2];if(broj.Length>40)broj=broj[..40];
                        using var i=new SqlCommand("INSERT dbo.talriNix_MaterijalUvozTrosak(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,Vrsta,BrojDok,Datum,TIPKOM,SIFKOM,Osnovica,PDV,UlaziUNabavnu,VezaPoziv,FinTipObj,FinTipDok,FinBrDok,FinKonto) VALUES(@tm,@mi,@td,@bd,@r,@v,@broj,@dat,@tk,@sk,@o,@p,@u,@vp,@fo,@ft,@fb,@fk)",cn,tx);
                        // Base and VAT are negated. Empty strings and zeros produced by ISNULL
                        // when reading are turned back into NULL for the Fin columns.
                        i.Parameters.AddWithValue("@tm",original.TipMag);i.Parameters.AddWithValue("@mi",original.MagId);i.Parameters.AddWithValue("@td",original.TipDok);i.Parameters.AddWithValue("@bd",br);i.Parameters.AddWithValue("@r",Convert.ToInt32(old[0]));i.Parameters.AddWithValue("@v",old[1]?.ToString()??"");i.Parameters.AddWithValue("@broj",broj);i.Parameters.AddWithValue("@dat",Convert.ToDateTime(old[3]));i.Parameters.AddWithValue("@tk",old[4]?.ToString()??"K");i.Parameters.AddWithValue("@sk",Convert.ToInt32(old[5]));i.Parameters.AddWithValue("@o",-Convert.ToDecimal(old[6]));i.Parameters.AddWithValue("@p",-Convert.ToDecimal(old[7]));i.Parameters.AddWithValue("@u",Convert.ToBoolean(old[8])?1:0);i.Parameters.AddWithValue("@vp",poz);i.Parameters.AddWithValue("@fo",string.IsNullOrWhiteSpace(old[9]?.ToString())?DBNull.Value:old[9]);i.Parameters.AddWithValue("@ft",Convert.ToInt32(old[10])>0?old[10]:DBNull.Value);i.Parameters.AddWithValue("@fb",Convert.ToInt32(old[11])>0?old[11]:DBNull.Value);i.Parameters.AddWithValue("@fk",string.IsNullOrWhiteSpace(old[12]?.ToString())?DBNull.Value:old[12]);await i.ExecuteNonQueryAsync();
                    }
                }
            }
            // The registry row is written last, so the link exists only if every earlier step
            // succeeded in this transaction.
            using(var c=new SqlCommand("INSERT dbo.talriNix_MaterijalStorno(TIPMAG,MAGID,TIPDOK,BRDOK,STORNO_BRDOK) VALUES(@tm,@mi,@td,@bd,@s)",cn,tx)){c.Parameters.AddWithValue("@tm",original.TipMag);c.Parameters.AddWithValue("@mi",original.MagId);c.Parameters.AddWithValue("@td",original.TipDok);c.Parameters.AddWithValue("@bd",original.BrDok);c.Parameters.AddWithValue("@s",br);await c.ExecuteNonQueryAsync();}
            await tx.CommitAsync();
            // The returned row mirrors the inserted header, including the unbooked state and
            // today's date.
            return new MaterialDocumentRow{TipMag=original.TipMag,MagId=original.MagId,TipDok=original.TipDok,BrDok=br,Datum=DateTime.Today,TipKom=original.TipKom,KomitId=original.KomitId,Komitent=original.Komitent,Opis="STORNO: "+original.Opis,PozivNaBroj=poz,Knjizeno=false,Pdv=original.Pdv};
        }
        catch{await tx.RollbackAsync();throw;}
    }

    /// <summary>
    /// Requires view rights and starts each counted quantity equal to the book quantity, with the
    /// current price, so only differences need editing.
    /// </summary>
    public async Task<List<MaterialInventoryLine>> GetInventoryAsync(string tipMag,int magId){
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag,magId);
        return(await GetItemsAsync(tipMag,magId,"")).Select(x=>new MaterialInventoryLine{MatId=x.Sifra,Naziv=x.Naziv,Jmj=x.Jmj,Knjigovodstveno=x.Stanje,Popisano=x.Stanje,Cijena=x.Cijena}).ToList();}
}
