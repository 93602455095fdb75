using Microsoft.Data.SqlClient;
using talriNix.Models;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Any kind other than "MAT" is mapped to the "RobaDokument" table, so an unexpected kind
    /// string is treated as goods rather than rejected. Like the three wrappers below, it checks
    /// the schema first and opens its own connection, which is disposed when the call returns.
    /// </summary>
    public async Task<int> ResolveProductionPostingAsync(int? orderId, string kind, string tip, int site, int type, int number, int? journal)
    { await EnsureSchemaAsync(); using var cn=CreateConnection(); await cn.OpenAsync(); return await ProductionPostingJournal.ResolveAsync(cn,orderId,kind=="MAT"?"DokumentMaterijal":"RobaDokument",tip,site,type,number,journal); }
    public async Task<string> ReverseProductionAsync(int journal, bool storno, DateTime date, string reason, string fiscalRefund)
    { await EnsureSchemaAsync(); using var cn=CreateConnection(); await cn.OpenAsync(); return await ProductionPostingJournal.ReverseAsync(cn,journal,storno,date,reason,fiscalRefund); }
    public async Task<System.Data.DataTable> ProductionHistoryAsync(int journal)
    { await EnsureSchemaAsync(); using var cn=CreateConnection(); await cn.OpenAsync(); return await ProductionPostingJournal.HistoryAsync(cn,journal); }
    public async Task RepostProductionAsync(int journal)
    { await EnsureSchemaAsync(); using var cn=CreateConnection(); await cn.OpenAsync(); await ProductionPostingJournal.RepostAsync(cn,journal); }
    /// <summary>
    /// Builds the stock keys for one order inside the caller's transaction and passes them to
    /// BeginItemsAsync. Only lines with an actual quantity above zero count. Materials are keyed on
    /// the unit's material store, and products on the unit's GP object through their linked Robe
    /// code.
    /// </summary>
    private static async Task<ProductionPostingJournal.Operation> SnapshotOrderAsync(SqlConnection cn, SqlTransaction tx, ProductionOrder n, ProductionUnit unit)
    {
        var keys=n.Materijal.Where(x=>x.KolicinaStvarna>0).Select(x=>new ProductionPostingJournal.Stock{Kind="MAT",Tip=unit.TipMagMaterijal,Site=unit.MagIdMaterijal,ItemType=x.TipMat,Item=x.MatId}).ToList();
        foreach(var gp in n.Proizvodi.Where(x=>x.KolicinaStvarna>0))
        {
            using var c=new SqlCommand("SELECT SIFPROIZV FROM KPOpis WHERE SIFROB=@i",cn,tx); c.Parameters.AddWithValue("@i",gp.SifRobGp);
            // A missing row (null), a NULL column (DBNull) and a code of zero or below all count
            // as "no link". The exception is thrown before BeginItemsAsync, so no journal
            // operation is started for an incomplete order.
            var value=await c.ExecuteScalarAsync(); if(value==null || value is DBNull || Convert.ToInt32(value)<=0) throw new InvalidOperationException($"GP {gp.SifRobGp} nema vezu KPOpis.SIFPROIZV na Robe.");
            keys.Add(new ProductionPostingJournal.Stock{Kind="GP",Tip=unit.TipObjGp,Site=unit.SifObjGp,Item=Convert.ToInt32(value)});
        }
        return await ProductionPostingJournal.BeginItemsAsync(cn,tx,keys);
    }
    /// <summary>
    /// Every public method reaches the database through this property, so each one fails here when
    /// no company database is selected.
    /// </summary>
    private string Db => AppSession.Firma?.Baza ?? throw new InvalidOperationException("Nije odabrana poslovna baza.");
    private SqlConnection CreateConnection() => talriNix.Data.DbConnectionFactory.Create(AppSession.Config, Db);

    private static async Task<int> DestinationMaterialAsync(SqlConnection cn,SqlTransaction tx,int roba)=>await talriNix.Shared.Inventory.InventoryItemLinks.EnsureMaterialForRobaAsync(cn,tx,roba);
    private static async Task EnsureGpPriceSchemaAsync(SqlConnection cn)
    { using var c=new SqlCommand(GpPriceSchema,cn); await c.ExecuteNonQueryAsync(); }
    /// <summary>
    /// The net price falls back from the V2 price table to KPOpis.CIJENA and then to 0. VAT and
    /// markup default to 0. For example, with no V2 row and CIJENA 12.5, the result is net 12.5
    /// with markup 0. An unknown GP code throws instead of returning zeros.
    /// </summary>
    private static async Task<GpSalesPrice> ReadGpPriceAsync(SqlConnection cn,SqlTransaction? tx,int kp)
    { using var c=new SqlCommand("SELECT COALESCE(P.NetPrice,K.CIJENA,0),ISNULL(T.PPP,0),ISNULL(P.Markup,0) FROM dbo.KPOpis K LEFT JOIN dbo.Tarife T ON T.SIFTAR=K.SIFTAR LEFT JOIN dbo.talriNix_GpSalesPriceV2 P ON P.KpSifRob=K.SIFROB WHERE K.SIFROB=@k",cn,tx); c.Parameters.AddWithValue("@k",kp); using var rd=await c.ExecuteReaderAsync(); if(!await rd.ReadAsync()) throw new InvalidOperationException($"GP {kp} ne postoji u KPOpis."); return new GpSalesPrice(kp,Convert.ToDecimal(rd[0]),Convert.ToDecimal(rd[1]),Convert.ToDecimal(rd[2])); }
    public async Task<GpSalesPrice> GetGpSalesPriceAsync(int kp) { using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn); return await ReadGpPriceAsync(cn,null,kp); }
    /// <summary>
    /// The values are validated before any SQL runs. The batch writes to the older
    /// talriNix_GpSalesPrice table, and only for a Robe code that no KPOpis row links to. A linked
    /// code raises a severity-16 error, which surfaces as a SqlException.
    /// </summary>
    private static async Task WriteGpPriceAsync(SqlConnection cn,SqlTransaction tx,int roba,decimal net,decimal markup)
    { if(net<=0 || markup<0) throw new InvalidOperationException("Unesite pozitivnu cijenu i nenegativan dodatak."); using var c=new SqlCommand("IF EXISTS(SELECT 1 FROM KPOpis WHERE SIFPROIZV=@r) RAISERROR('Cijena postojeceg GP mijenja se po KPOpis.SIFROB.',16,1);\nELSE BEGIN\nIF EXISTS(SELECT 1 FROM dbo.talriNix_GpSalesPrice WHERE SIFROB=@r) UPDATE dbo.talriNix_GpSalesPrice SET NetPrice=@n,Markup=@m,Changed=GETDATE() WHERE SIFROB=@r;\nELSE INSERT dbo.talriNix_GpSalesPrice(SIFROB,NetPrice,Markup) VALUES(@r,@n,@m);END;",cn,tx); c.Parameters.AddWithValue("@r",roba); c.Parameters.AddWithValue("@n",net); c.Parameters.AddWithValue("@m",markup); await c.ExecuteNonQueryAsync(); }
    private static async Task<GpSalesPrice> ReadRecipePriceAsync(SqlConnection cn,SqlTransaction? tx,int kp,int roba)
    {
        // When the code exists in KPOpis, the price comes from ReadGpPriceAsync. Otherwise it is
        // read from Robe and the older price table, and a missing or linked Robe row yields all
        // zeros instead of an error.
        using(var exists=new SqlCommand("SELECT COUNT(*) FROM KPOpis WHERE SIFROB=@k",cn,tx)){ exists.Parameters.AddWithValue("@k",kp); if(Convert.ToInt32(await exists.ExecuteScalarAsync())>0) return await ReadGpPriceAsync(cn,tx,kp); }
        using var c=new SqlCommand("SELECT ISNULL(P.NetPrice,0),ISNULL(T.PPP,0),ISNULL(P.Markup,0) FROM Robe R LEFT JOIN Tarife T ON T.SIFTAR=R.TARID LEFT JOIN dbo.talriNix_GpSalesPrice P ON P.SIFROB=R.SIFROB WHERE R.SIFROB=@r AND NOT EXISTS(SELECT 1 FROM KPOpis K WHERE K.SIFPROIZV=R.SIFROB)",cn,tx); c.Parameters.AddWithValue("@r",roba); using var rd=await c.ExecuteReaderAsync(); return await rd.ReadAsync()?new GpSalesPrice(kp,Convert.ToDecimal(rd[0]),Convert.ToDecimal(rd[1]),Convert.ToDecimal(rd[2])):new GpSalesPrice(kp,0,0,0);
    }
    public async Task SaveGpSalesPriceAsync(int kp,decimal net,decimal markup,string gpTip,int gpObj)
    {
        // Only the "G" warehouse type is accepted, because the stock price update below is limited
        // to TIPOBJ 'G'.
        if(gpTip!="G" || net<=0 || markup<0) throw new InvalidOperationException("Odaberite G skladište i unesite pozitivnu cijenu.");
        // A serializable transaction keeps the price read, the upsert, the audit row and the stock
        // update consistent against concurrent saves.
        using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn); using var tx=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // Read inside the transaction to get the old net for the audit row and the VAT rate
            // used to compute the gross stock price. It also throws when the GP does not exist.
            var current=await ReadGpPriceAsync(cn,tx,kp);
            // UPDLOCK,HOLDLOCK stops two sessions from both taking the INSERT branch. The
            // @@ROWCOUNT check tests the KPOpis update, so a duplicated SIFROB aborts the batch.
            // Stock rows get the gross price only when no other GP shares the same Robe link.
            using(var c=new SqlCommand("IF EXISTS(SELECT 1 FROM dbo.talriNix_GpSalesPriceV2 WITH(UPDLOCK,HOLDLOCK) WHERE KpSifRob=@k) UPDATE dbo.talriNix_GpSalesPriceV2 SET NetPrice=@n,Markup=@m,Changed=GETDATE() WHERE KpSifRob=@k;\nELSE INSERT dbo.talriNix_GpSalesPriceV2(KpSifRob,NetPrice,Markup) VALUES(@k,@n,@m);\nUPDATE dbo.KPOpis SET CIJENA=@n WHERE SIFROB=@k;\nIF @@ROWCOUNT<>1 RAISERROR('GP nije jednoznacan.',16,1);\nINSERT dbo.talriNix_GpSalesPriceAuditV2(KpSifRob,OldNet,NewNet,SqlUser) VALUES(@k,@old,@n,ORIGINAL_LOGIN());\nUPDATE S SET CIJENA=@gross FROM dbo.RobaKolicina S JOIN dbo.KPOpis K ON K.SIFPROIZV=S.SIFROB\nWHERE K.SIFROB=@k AND S.TIPOBJ='G' AND S.SIFOBJ=@o\nAND NOT EXISTS(SELECT 1 FROM dbo.KPOpis X WHERE X.SIFPROIZV=K.SIFPROIZV AND X.SIFROB<>K.SIFROB);",cn,tx))
            { c.Parameters.AddWithValue("@k",kp); c.Parameters.AddWithValue("@n",net); c.Parameters.AddWithValue("@m",markup); c.Parameters.AddWithValue("@old",current.Net); c.Parameters.AddWithValue("@gross",GpPriceMath.Gross(net,current.Vat)); c.Parameters.AddWithValue("@o",gpObj); await c.ExecuteNonQueryAsync(); }
            await tx.CommitAsync();
        }catch{ await tx.RollbackAsync(); throw; }
    }
    public async Task FillGpSalesPricesAsync(IEnumerable<ProductionGpItem> items)
    {
        // Grouping by code lets several items with the same code all be filled from one returned
        // row. An empty input returns without opening a connection.
        var lookup=items.GroupBy(x=>x.SifRob).ToDictionary(x=>x.Key,x=>x.ToList());
        if(lookup.Count==0) return;
        using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn);
        // Batches of 500 keep each query well under SQL Server's limit of 2100 parameters per
        // command.
        foreach(var chunk in lookup.Keys.Chunk(500))
        {
            // The Select is lazy, so the parameters are added only when string.Join enumerates it.
            // Enumerating it a second time would add the parameters again.
            using var c=new SqlCommand(); c.Connection=cn; var parameters=chunk.Select((id,i)=>{string n="@k"+i; c.Parameters.AddWithValue(n,id); return n;});
            c.CommandText="SELECT K.SIFROB,COALESCE(P.NetPrice,K.CIJENA,0),ISNULL(T.PPP,0),CASE WHEN EXISTS(SELECT 1 FROM KPOpis X WHERE X.SIFPROIZV=K.SIFPROIZV AND X.SIFROB<>K.SIFROB) THEN 1 ELSE 0 END FROM KPOpis K LEFT JOIN Tarife T ON T.SIFTAR=K.SIFTAR LEFT JOIN dbo.talriNix_GpSalesPriceV2 P ON P.KpSifRob=K.SIFROB WHERE K.SIFROB IN ("+string.Join(",",parameters)+")";
            // Items whose code has no KPOpis row are left unchanged. RucPoJm is net minus cost,
            // for example 10 − 7 = 3. A Robe code shared with another GP sets the warning text,
            // and an unshared code clears it.
            using var rd=await c.ExecuteReaderAsync(); while(await rd.ReadAsync()) foreach(var g in lookup[Convert.ToInt32(rd[0])]){g.ProdajnaBezPdv=Convert.ToDecimal(rd[1]);g.ProdajnaSaPdv=GpPriceMath.Gross(g.ProdajnaBezPdv,Convert.ToDecimal(rd[2]));g.RucPoJm=g.ProdajnaBezPdv-g.Cijena;g.VezaKontrola=Convert.ToInt32(rd[3])!=0?"DIJELJENA VEZA ROBE — provjeriti":"";}
        }
    }
    /// <summary>
    /// HOLDLOCK holds the range until the transaction ends, so no other GP can link the same Robe
    /// code before the caller's stock changes commit.
    /// </summary>
    private static async Task ValidateGpLinkUniqueAsync(SqlConnection cn,SqlTransaction tx,int kp,int roba)
    { using var c=new SqlCommand("SELECT COUNT(*) FROM KPOpis WITH(HOLDLOCK) WHERE SIFPROIZV=@r AND SIFROB<>@k",cn,tx); c.Parameters.AddWithValue("@r",roba); c.Parameters.AddWithValue("@k",kp); if(Convert.ToInt32(await c.ExecuteScalarAsync())>0) throw new InvalidOperationException($"GP {kp} dijeli vezu Robe {roba} s drugim GP artiklima. Prvo provjerite veze šifrarnika; zaliha nije promijenjena."); }
    /// <summary>
    /// Lists products with a positive actual quantity whose net price is zero or below. The
    /// alternative value is the planned value per unit, for example 300 / 4 = 75. A GP code missing
    /// from KPOpis throws from ReadGpPriceAsync and is not listed.
    /// </summary>
    public async Task<List<(int Roba,string Naziv,decimal VecaAlternativa)>> MissingOrderSalesPricesAsync(ProductionOrder n)
    { var result=new List<(int,string,decimal)>(); using var cn=CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn); foreach(var g in n.Proizvodi.Where(x=>x.KolicinaStvarna>0)){ var price=await ReadGpPriceAsync(cn,null,g.SifRobGp); if(price.Net<=0) result.Add((g.SifRobGp,g.NazivGp,g.KolicinaStvarna>0?g.PlanskaVrijednost/g.KolicinaStvarna:0)); } return result; }
}
