/*
 * Maintains material master data in SQL Server: it creates assortment rows, lists Robe choices,
 * saves Materijal rows and creates a Robe row for a material. Each write method first demands a
 * Materijalno module right, opens its own connection and works inside a serializable transaction.
 * Within that transaction it takes the next key as MAX+1 under UPDLOCK and HOLDLOCK, so a
 * concurrent caller waits until commit instead of reading the same maximum. Any exception rolls
 * the transaction back and is rethrown. The small static helpers at the end check for tables and
 * columns and number documents, and they join the caller's transaction when one is passed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using talriNix.Models;
using talriNix.Shared.Security;
using talriNix.Shared.Inventory;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class MaterialService
{
    /// <summary>
    /// Creates an assortment row and returns its new code and stored name. The name is trimmed,
    /// must not be empty, and is cut to 50 characters to fit the NAZIV column.
    /// </summary>
    public async Task<talriNix.Views.MaterialItemEditWindow.MaterialAsortimanChoice> CreateMaterialAsortimanAsync(string naziv)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Create);
        naziv = (naziv ?? "").Trim(); if (naziv.Length == 0) throw new InvalidOperationException("Naziv asortimana je obavezan."); if (naziv.Length > 50) naziv = naziv[..50];
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // Runs inside the transaction, so the MAX read and the INSERT below always find the
            // table, even on a database that never had it.
            using (var chk = new SqlCommand("IF OBJECT_ID('dbo.MatAsortimani','U') IS NULL CREATE TABLE dbo.MatAsortimani(SIFASORT smallint NOT NULL PRIMARY KEY,BEZKOL tinyint NOT NULL CONSTRAINT DF_talriNix_MatAs_BezKol DEFAULT(0),NAZIV nvarchar(50) NULL)", cn, tx)) await chk.ExecuteNonQueryAsync();
            // An empty table yields 1. The value is read as int, so the check below can catch the
            // smallint limit: an existing maximum of 32767 gives 32768, which throws instead of
            // overflowing SIFASORT.
            int sif; using (var chk = new SqlCommand("SELECT ISNULL(MAX(CAST(SIFASORT AS int)),0)+1 FROM MatAsortimani WITH(UPDLOCK,HOLDLOCK)", cn, tx)) sif = Convert.ToInt32(await chk.ExecuteScalarAsync());
            if (sif > short.MaxValue) throw new InvalidOperationException("Dosegnut je maksimalan broj asortimana.");
            using (var chk = new SqlCommand("INSERT INTO MatAsortimani(SIFASORT,BEZKOL,NAZIV) VALUES(@s,0,@n)", cn, tx)) { chk.Parameters.AddWithValue("@s", sif); chk.Parameters.AddWithValue("@n", naziv); await chk.ExecuteNonQueryAsync(); }
            await tx.CommitAsync(); return new() { Sifra = sif, Naziv = naziv };
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Needs no module right and reads without a transaction. An empty or null search returns every
    /// row. Otherwise a row matches when its code digits or its name contain the text, and % or _
    /// in the text still act as LIKE wildcards. Null columns come back as an empty name, unit KOM,
    /// assortment 0 and price 0.
    /// </summary>
    public async Task<List<ProductionGpItem>> GetRobaChoicesAsync(string search = "")
    {
        var list = new List<ProductionGpItem>(); using var cn = CreateConnection(); await cn.OpenAsync();
        const string sql = "SELECT SIFROB,ISNULL(NAZIV,''),ISNULL(JMJ,'KOM'),ISNULL(ASORTIMAN,0),CAST(ISNULL(NC,0) AS decimal(19,4)) FROM Robe WHERE (@q='' OR CAST(SIFROB AS varchar(20)) LIKE '%'+@q+'%' OR NAZIV LIKE '%'+@q+'%') ORDER BY NAZIV,SIFROB";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@q", (search ?? "").Trim()); using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new() { SifRob=Convert.ToInt32(r[0]), Naziv=r[1]?.ToString()?.Trim()??"", Jmj=r[2]?.ToString()?.Trim()??"KOM", Asortiman=Convert.ToInt32(r[3]), Cijena=Convert.ToDecimal(r[4]) });
        return list;
    }

    public async Task<MaterialItem> SaveMaterialMasterAsync(MaterialItem item, int sifTar, int asortiman, bool isNew)
    {
        // New rows need the Create right and existing rows need Edit.
        await ModuleAccess.DemandAsync("Materijalno", isNew ? RightAction.Create : RightAction.Edit);
        // The unit defaults to KOM when blank and is cut to 5 characters. The name is cut to 50
        // characters.
        string naziv=(item.Naziv??"").Trim(); if(naziv.Length==0) throw new InvalidOperationException("Naziv materijala je obavezan."); string jmj=string.IsNullOrWhiteSpace(item.Jmj)?"KOM":item.Jmj.Trim(); if(naziv.Length>50)naziv=naziv[..50]; if(jmj.Length>5)jmj=jmj[..5];
        await using var cn=CreateConnection(); await cn.OpenAsync();
        // Called before the transaction starts, on the same connection.
        await InventoryItemLinks.EnsureSchemaAsync(cn);
        await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // Keep functional links visible for legacy databases which had Materijal created before SIFROB was added.
            if(!await ColumnExistsAsync(cn,"Materijal","sifrob",tx)){using var alter=new SqlCommand("ALTER TABLE Materijal ADD sifrob int NULL",cn,tx);await alter.ExecuteNonQueryAsync();}
            int sif=item.Sifra;
            // For new rows item.Sifra is ignored and the key is the next number among TIP='M' rows
            // only. For updates the caller's Sifra picks the row.
            if(isNew){using var max=new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M'",cn,tx);sif=Convert.ToInt32(await max.ExecuteScalarAsync());}
            // CIJENA and FC both receive the same price, and KOLICINA starts at 0. A null SifRob
            // is sent as DBNull, because a plain null parameter value would not be sent as SQL
            // NULL.
            if(isNew){const string sql="INSERT INTO Materijal(TIP,SIFRA,NAZIV,JMJ,CIJENA,FC,MINKOL,KOLICINA,ASORTIMAN,SIFTAR,SIFROB) VALUES('M',@s,@n,@j,@c,@c,@min,0,@a,@tar,@r)";using var ins=new SqlCommand(sql,cn,tx);ins.Parameters.AddWithValue("@s",sif);ins.Parameters.AddWithValue("@n",naziv);ins.Parameters.AddWithValue("@j",jmj);ins.Parameters.AddWithValue("@c",item.Cijena);ins.Parameters.AddWithValue("@min",item.MinKolicina);ins.Parameters.AddWithValue("@a",asortiman);ins.Parameters.AddWithValue("@tar",sifTar);ins.Parameters.AddWithValue("@r",(object?)item.SifRob??DBNull.Value);await ins.ExecuteNonQueryAsync();}
            else{const string sql="UPDATE Materijal SET NAZIV=@n,JMJ=@j,CIJENA=@c,FC=@c,MINKOL=@min,ASORTIMAN=@a,SIFTAR=@tar,SIFROB=@r WHERE TIP='M' AND SIFRA=@s";using var upd=new SqlCommand(sql,cn,tx);upd.Parameters.AddWithValue("@s",sif);upd.Parameters.AddWithValue("@n",naziv);upd.Parameters.AddWithValue("@j",jmj);upd.Parameters.AddWithValue("@c",item.Cijena);upd.Parameters.AddWithValue("@min",item.MinKolicina);upd.Parameters.AddWithValue("@a",asortiman);upd.Parameters.AddWithValue("@tar",sifTar);upd.Parameters.AddWithValue("@r",(object?)item.SifRob??DBNull.Value);await upd.ExecuteNonQueryAsync();}
            // Records the link inside the same transaction, so the link and the Materijal row
            // commit or roll back together.
            await InventoryItemLinks.SetMaterialLinkAsync(cn,tx,sif,item.SifRob);
            // The caller's object is updated in place with the assigned code and the trimmed,
            // shortened values, and the same instance is returned.
            await tx.CommitAsync(); item.Sifra=sif;item.Naziv=naziv;item.Jmj=jmj;return item;
        }catch{await tx.RollbackAsync();throw;}
    }

    /// <summary>Creates a Robe row for the material and links it to the material.</summary>
    public async Task<ProductionGpItem> CreateRobaForMaterialAsync(MaterialItem item,int asortiman=0)
    {
        // A material that already has a code is handed to
        // InventoryItemLinks.EnsureRobaForMaterialAsync, and the Robe row it reports is read back.
        // Only when Sifra is 0 or less is a new Robe row inserted here.
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Create);
        await using var cn=CreateConnection(); await cn.OpenAsync(); await InventoryItemLinks.EnsureSchemaAsync(cn);
        await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try{
            if(item.Sifra>0){
                int linked=await InventoryItemLinks.EnsureRobaForMaterialAsync(cn,tx,item.Sifra);
                // Builds the result from the linked Robe row, taking the purchase price from NC
                // and treating a null assortment or price as 0.
                using var q=new SqlCommand("SELECT NAZIV,JMJ,ISNULL(ASORTIMAN,0),ISNULL(NC,0) FROM dbo.Robe WHERE SIFROB=@s",cn,tx);q.Parameters.AddWithValue("@s",linked);ProductionGpItem result;using(var rd=await q.ExecuteReaderAsync()){await rd.ReadAsync();result=new ProductionGpItem{SifRob=linked,Naziv=Convert.ToString(rd[0])??"",Jmj=Convert.ToString(rd[1])??"",Asortiman=Convert.ToInt32(rd[2]),Cijena=Convert.ToDecimal(rd[3])};}
                await tx.CommitAsync();item.SifRob=linked;return result;
            }
            // HOLDLOCK keeps the checked tariff from being removed before commit. A count of 0
            // throws a message that names the tariff and the connected database.
            using(var t=new SqlCommand("SELECT COUNT(*) FROM dbo.Tarife WITH(HOLDLOCK) WHERE SIFTAR=@t",cn,tx)){t.Parameters.AddWithValue("@t",item.SifTar);if(Convert.ToInt32(await t.ExecuteScalarAsync())==0)throw new InvalidOperationException($"Odabrana tarifa {item.SifTar} ne postoji u bazi {cn.Database}. Odaberite postojeću PDV tarifu prije kreiranja Robe.");}
            if(!await ColumnExistsAsync(cn,"Materijal","sifrob",tx)){using var alter=new SqlCommand("ALTER TABLE Materijal ADD sifrob int NULL",cn,tx);await alter.ExecuteNonQueryAsync();}
            // Next Robe code, for example 1042 when the current maximum is 1041.
            int sif;using(var max=new SqlCommand("SELECT ISNULL(MAX(SIFROB),0)+1 FROM Robe WITH(UPDLOCK,HOLDLOCK)",cn,tx))sif=Convert.ToInt32(await max.ExecuteScalarAsync());
            string naziv=(item.Naziv??"").Trim();if(naziv.Length>50)naziv=naziv[..50];string jmj=string.IsNullOrWhiteSpace(item.Jmj)?"KOM":item.Jmj.Trim();if(jmj.Length>5)jmj=jmj[..5];
            // The barcode is the new code as text, so code 1042 gets the barcode "1042".
            string barcode=sif.ToString();
            // Every column other than code, barcode, name, assortment, price, unit and tariff gets
            // a fixed initial value.
            const string sql="INSERT Robe(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC) VALUES(@s,@b,@n,@a,@nc,@j,0,0,1,0,@tar,0,0,0,0,NULL,NULL,NULL,'D',0,0,0)";
            using(var ins=new SqlCommand(sql,cn,tx)){ins.Parameters.AddWithValue("@s",sif);ins.Parameters.AddWithValue("@b",barcode);ins.Parameters.AddWithValue("@n",naziv);ins.Parameters.AddWithValue("@a",asortiman);ins.Parameters.AddWithValue("@nc",item.Cijena);ins.Parameters.AddWithValue("@j",jmj);ins.Parameters.AddWithValue("@tar",item.SifTar);await ins.ExecuteNonQueryAsync();}
            if(item.Sifra>0){using var upd=new SqlCommand("UPDATE Materijal SET sifrob=@r WHERE TIP='M' AND SIFRA=@m",cn,tx);upd.Parameters.AddWithValue("@r",sif);upd.Parameters.AddWithValue("@m",item.Sifra);await upd.ExecuteNonQueryAsync();}
            // The returned item echoes the inserted values, and the caller's material receives the
            // new Robe code.
            await tx.CommitAsync();item.SifRob=sif;return new ProductionGpItem{SifRob=sif,Naziv=naziv,Jmj=jmj,Asortiman=asortiman,Cijena=item.Cijena};
        }catch{await tx.RollbackAsync();throw;}
    }
    /// <summary>
    /// Prefixes dbo. to the name, and OBJECT_ID with type 'U' matches only user tables. Returns
    /// true when the object is found.
    /// </summary>
    internal static async Task<bool> TableExistsAsync(SqlConnection cn,string table,SqlTransaction? tx=null){using var c=new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END",cn,tx);c.Parameters.AddWithValue("@t","dbo."+table);return Convert.ToInt32(await c.ExecuteScalarAsync())>0;}
    /// <summary>
    /// Checks sys.columns for the named column on dbo.table. A missing table gives a NULL
    /// object_id, so the count is 0 and the result is false.
    /// </summary>
    internal static async Task<bool> ColumnExistsAsync(SqlConnection cn,string table,string col,SqlTransaction? tx=null){using var c=new SqlCommand("SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@c",cn,tx);c.Parameters.AddWithValue("@t","dbo."+table);c.Parameters.AddWithValue("@c",col);return Convert.ToInt32(await c.ExecuteScalarAsync())>0;}
    /// <summary>
    /// Document numbers are counted separately for each combination of TIPMAG, MAGID and TIPDOK. A
    /// combination with no documents gets 1, and one whose highest BRDOK is 7 gets 8. The locks
    /// last only as long as the caller's transaction, so the insert that uses the number must run
    /// in that same transaction.
    /// </summary>
    static async Task<int> NextDocAsync(SqlConnection cn,SqlTransaction tx,string tip,int mag,int td){using var c=new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM DokumentMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@m AND TIPDOK=@d",cn,tx);c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@m",mag);c.Parameters.AddWithValue("@d",td);return Convert.ToInt32(await c.ExecuteScalarAsync());}
}
