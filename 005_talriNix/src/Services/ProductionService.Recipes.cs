/*
 * Reads and writes production data in SQL Server: recipe components and cost lines, tariffs, cost
 * types, production units and production orders. The methods that change data (SaveRecipeAsync,
 * DeleteRecipeAsync, SaveCostTypeAsync) first demand Edit rights on the "Materijalno" module. Most
 * methods call EnsureSchemaAsync and then open their own connection. A recipe is keyed by SifRobGp
 * across KPOpis, KPSadrzaj, the talriNix extra tables and ProizvodnjaReceptTrosak. Saving a recipe
 * replaces its component and cost rows inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;
namespace talriNix.Services {
public sealed partial class ProductionService
{
    /// <summary>
    /// Appends the recipe's components to rec.Stavke and its cost lines to rec.Troskovi, using a
    /// connection the caller has already opened. The lists are not cleared, so a second call on the
    /// same rec duplicates every line.
    /// </summary>
    private static async Task LoadLegacyRecipeChildrenAsync(SqlConnection cn, talriNix.Models.ProductionRecipe rec)
    {
        // The left joins keep a component even when it has no Materijal row or no extra row. In
        // that case the name becomes empty, the unit 'KOM', the price 0 and Kalo 0.
        string ls="SELECT KS.TIPMAT,KS.MATID,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,'KOM'),KS.KOLICINA,\r\n                         ISNULL(X.Kalo,0),ISNULL(M.CIJENA,0)\r\n                  FROM KPSadrzaj KS\r\n                  LEFT JOIN Materijal M ON M.TIP=KS.TIPMAT AND M.SIFRA=KS.MATID\r\n                  LEFT JOIN talriNix_KPSadrzajExtra X ON X.SIFROB=KS.SIFROB AND X.TIPMAT=KS.TIPMAT AND X.MATID=KS.MATID\r\n                  WHERE KS.SIFROB=@s ORDER BY KS.TIPMAT,KS.MATID";
        // Rbr numbers the lines from 1 in TIPMAT, MATID order. For example, three rows get 1, 2
        // and 3 regardless of their MATID values.
        using(SqlCommand cmd=new SqlCommand(ls,cn)){cmd.Parameters.AddWithValue("@s",rec.SifRobGp);using SqlDataReader r=await cmd.ExecuteReaderAsync();int rb=0;while(await r.ReadAsync())rec.Stavke.Add(new talriNix.Models.ProductionRecipeLine{Rbr=++rb,TipMat=r[0]?.ToString()?.Trim()??"M",MatId=Convert.ToInt32(r[1]),Naziv=r[2]?.ToString()?.Trim()??"",Jmj=r[3]?.ToString()?.Trim()??"KOM",Normativ=Convert.ToDecimal(r[4]),Kalo=Convert.ToDecimal(r[5]),Cijena=Convert.ToDecimal(r[6])});}
        // Cost lines use the recipe code as ReceptID. The inner join drops any cost row whose
        // VrstaID has no matching cost type.
        using(SqlCommand cmd=new SqlCommand("SELECT T.VrstaID,V.Naziv,T.Iznos FROM ProizvodnjaReceptTrosak T JOIN ProizvodnjaVrstaTroska V ON V.VrstaID=T.VrstaID WHERE T.ReceptID=@id ORDER BY V.Naziv",cn)){cmd.Parameters.AddWithValue("@id",rec.SifRobGp);using SqlDataReader r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())rec.Troskovi.Add(new talriNix.Models.ProductionRecipeCost{VrstaId=r.GetInt32(0),Naziv=r.GetString(1),Iznos=r.GetDecimal(2)});}
    }
    /// <summary>
    /// Returns an empty list when the TARIFE table does not exist, instead of failing. A null PPP
    /// reads as 0 VAT.
    /// </summary>
    public async Task<List<talriNix.Models.ProductionTariffChoice>> GetTariffsAsync(){using var cn=CreateConnection();await cn.OpenAsync();var list=new List<talriNix.Models.ProductionTariffChoice>();if(!await TableExistsAsync(cn,"TARIFE"))return list;using var c=new SqlCommand("SELECT SIFTAR,ISNULL(TAR,''),ISNULL(PPP,0) FROM TARIFE ORDER BY SIFTAR",cn);using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new talriNix.Models.ProductionTariffChoice{Sifra=Convert.ToInt32(r[0]),Naziv=r[1]?.ToString()?.Trim()??"",Pdv=Convert.ToDecimal(r[2])});return list;}
    /// <summary>
    /// Proposes MAX(SIFROB)+1, or 1 on an empty KPOpis. Nothing is stored here, so the code becomes
    /// taken only when a recipe is saved under it.
    /// </summary>
    public async Task<int> NextCompositeCodeAsync() { await EnsureSchemaAsync(); await using var cn = CreateConnection(); await cn.OpenAsync(); using var c = new SqlCommand("SELECT ISNULL(MAX(SIFROB),0)+1 FROM KPOpis", cn);var r = await c.ExecuteScalarAsync();return Convert.ToInt32(r); }
    public async Task<int> SaveRecipeAsync(talriNix.Models.ProductionRecipe rec)
    {
        // Validates the input in order: edit rights, recipe code, linked article, at least one
        // component. Each check fails with InvalidOperationException before any database work.
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit);
        if (rec.SifRobGp <= 0) throw new InvalidOperationException("Unesite šifru kompozitnog artikla / GP.");
        if (rec.SifProizv is null or <= 0) throw new InvalidOperationException("Povežite GP sa artiklom u tabeli Robe.");
        // A quantity of zero or less is written back into the caller's object as 1.
        if (rec.Kolicina <= 0) rec.Kolicina = 1;
        if (rec.Stavke.Count == 0) throw new InvalidOperationException("Sastavnica mora imati barem jednu stavku.");
        await EnsureSchemaAsync();
        await using var cn=CreateConnection();await cn.OpenAsync();await EnsureGpPriceSchemaAsync(cn);
        // The header, extra row, components and costs commit together. Any failure rolls all of
        // them back.
        await using var tx=(SqlTransaction)await cn.BeginTransactionAsync();
        try {
            var price=await ReadRecipePriceAsync(cn,tx,rec.SifRobGp,rec.SifProizv!.Value);
            // Only a positive net price from ReadRecipePriceAsync overrides rec.Cijena. Otherwise
            // the caller's price is kept.
            if(price.Net>0)rec.Cijena=price.Net;
            // Upserts the header by SIFROB, so saving an existing code overwrites its name, unit,
            // article, tariff and price.
            using(SqlCommand c=new("IF EXISTS(SELECT 1 FROM KPOpis WHERE SIFROB=@s)\r\nUPDATE KPOpis SET NAZIV=@n,JMJ=@j,SIFPROIZV=@p,SIFTAR=@t,CIJENA=@c WHERE SIFROB=@s\r\nELSE INSERT KPOpis(SIFROB,NAZIV,SIFTAR,JMJ,SIFPROIZV,CIJENA) VALUES(@s,@n,@t,@j,@p,@c)",cn,tx)){
                // Truncates values to their column widths. A 60-character name keeps its first 50
                // characters; "Komada" becomes "Kom"; a blank unit becomes "KOM".
                string naziv=(rec.NazivGp??"").Trim();if(naziv.Length>50)naziv=naziv[..50];
                string jmj=string.IsNullOrWhiteSpace(rec.Jmj)?"KOM":rec.Jmj.Trim();if(jmj.Length>3)jmj=jmj[..3];
                // A tariff of zero or less is stored as 1.
                c.Parameters.AddWithValue("@s",rec.SifRobGp);c.Parameters.AddWithValue("@n",naziv);c.Parameters.AddWithValue("@j",jmj);c.Parameters.AddWithValue("@p",rec.SifProizv!.Value);c.Parameters.AddWithValue("@t",rec.SifTar<=0?1:rec.SifTar);c.Parameters.AddWithValue("@c",rec.Cijena);await c.ExecuteNonQueryAsync();
            }
            using(SqlCommand c=new("IF EXISTS(SELECT 1 FROM talriNix_KPOpisExtra WHERE SIFROB=@s) UPDATE talriNix_KPOpisExtra SET Kolicina=@k,Opis=@o WHERE SIFROB=@s ELSE INSERT talriNix_KPOpisExtra(SIFROB,Kolicina,Opis) VALUES(@s,@k,@o)",cn,tx)){c.Parameters.AddWithValue("@s",rec.SifRobGp);c.Parameters.AddWithValue("@k",rec.Kolicina);c.Parameters.AddWithValue("@o",rec.Opis??"");await c.ExecuteNonQueryAsync();}
            // Removes all old component, shrink and cost rows before inserting the new ones. Lines
            // missing from rec are therefore deleted, not kept.
            using(SqlCommand c=new("DELETE KPSadrzaj WHERE SIFROB=@s; DELETE talriNix_KPSadrzajExtra WHERE SIFROB=@s; DELETE ProizvodnjaReceptTrosak WHERE ReceptID=@s",cn,tx)){c.Parameters.AddWithValue("@s",rec.SifRobGp);await c.ExecuteNonQueryAsync();}
            foreach(var line in rec.Stavke) {
                // Appending "M" and taking the first character turns a null or empty type into "M"
                // and shortens "MR" to "M".
                using(SqlCommand c=new("INSERT KPSadrzaj(SIFROB,TIPMAT,MATID,KOLICINA) VALUES(@s,@t,@m,@q)",cn,tx)){c.Parameters.AddWithValue("@s",rec.SifRobGp);c.Parameters.AddWithValue("@t",(line.TipMat+"M")[..1]);c.Parameters.AddWithValue("@m",line.MatId);c.Parameters.AddWithValue("@q",line.Normativ);await c.ExecuteNonQueryAsync();}
                // Shrink is stored only when non-zero. The loader reads a missing extra row as 0,
                // so a zero value survives a save and reload.
                if(line.Kalo!=0){using(SqlCommand c=new("INSERT talriNix_KPSadrzajExtra(SIFROB,TIPMAT,MATID,Kalo) VALUES(@s,@t,@m,@k)",cn,tx)){c.Parameters.AddWithValue("@s",rec.SifRobGp);c.Parameters.AddWithValue("@t",(line.TipMat+"M")[..1]);c.Parameters.AddWithValue("@m",line.MatId);c.Parameters.AddWithValue("@k",line.Kalo);await c.ExecuteNonQueryAsync();}}
            }
            // Cost lines with VrstaId of zero or less are skipped silently.
            foreach(var r in rec.Troskovi.Where(x=>x.VrstaId>0)) {
                using(SqlCommand c=new("INSERT ProizvodnjaReceptTrosak(ReceptID,VrstaID,Iznos) VALUES(@s,@v,@i)",cn,tx)){c.Parameters.AddWithValue("@s",rec.SifRobGp);c.Parameters.AddWithValue("@v",r.VrstaId);c.Parameters.AddWithValue("@i",r.Iznos);await c.ExecuteNonQueryAsync();}
            }
            // Returns the recipe code that was saved, so callers can reload by it.
            await tx.CommitAsync();return rec.SifRobGp;
        }catch{await tx.RollbackAsync();throw;}
    }
    public async Task DeleteRecipeAsync(int id)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit);
        await EnsureSchemaAsync();await using var cn=CreateConnection();await cn.OpenAsync();await using var tx=(SqlTransaction)await cn.BeginTransactionAsync();
        // Deletes the child rows before the KPOpis header, all in one batch inside the
        // transaction. An unknown id deletes nothing and still commits.
        try{using(SqlCommand c=new("DELETE KPSadrzaj WHERE SIFROB=@s; DELETE talriNix_KPSadrzajExtra WHERE SIFROB=@s; DELETE talriNix_KPOpisExtra WHERE SIFROB=@s; DELETE ProizvodnjaReceptTrosak WHERE ReceptID=@s; DELETE KPOpis WHERE SIFROB=@s",cn,tx)){c.Parameters.AddWithValue("@s",id);await c.ExecuteNonQueryAsync();await tx.CommitAsync();}}catch{await tx.RollbackAsync();throw;}
    }
    public async Task<List<talriNix.Models.ProductionCostType>> GetCostTypesAsync()
    {
        // Lists inactive cost types too, sorted by name. A null Konto reads as an empty string.
        await EnsureSchemaAsync();await using var cn=CreateConnection();await cn.OpenAsync();var list=new List<talriNix.Models.ProductionCostType>();using var cmd=new SqlCommand("SELECT VrstaID,Naziv,ISNULL(Konto,'') Konto,Aktivan FROM ProizvodnjaVrstaTroska ORDER BY Naziv",cn);using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new talriNix.Models.ProductionCostType{VrstaId=r.GetInt32(0),Naziv=r.GetString(1),Konto=r.GetString(2),Aktivan=r.GetBoolean(3)});return list;
    }
    public async Task SaveCostTypeAsync(talriNix.Models.ProductionCostType t)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit);
        await EnsureSchemaAsync();await using var cn=CreateConnection();await cn.OpenAsync();
        // A VrstaId of zero or less inserts a new type, which always starts active. A positive
        // VrstaId updates that row, including its Aktivan flag.
        using var cmd=t.VrstaId<=0 ? new SqlCommand("INSERT ProizvodnjaVrstaTroska(Naziv,Konto,Aktivan) VALUES(@n,@k,1)",cn) : new SqlCommand("UPDATE ProizvodnjaVrstaTroska SET Naziv=@n,Konto=@k,Aktivan=@a WHERE VrstaID=@id",cn);
        // @a and @id are bound only for the update, because the insert text does not reference
        // them.
        cmd.Parameters.AddWithValue("@n",t.Naziv);cmd.Parameters.AddWithValue("@k",t.Konto??"");if(t.VrstaId>0){cmd.Parameters.AddWithValue("@a",t.Aktivan);cmd.Parameters.AddWithValue("@id",t.VrstaId);}await cmd.ExecuteNonQueryAsync();
    }
    public async Task<List<talriNix.Models.ProductionUnit>> GetUnitsAsync(bool activeOnly=true)
    {
        await EnsureSchemaAsync();await using var cn=CreateConnection();await cn.OpenAsync();
        // With activeOnly false, inactive units are listed as well.
        string sql="SELECT JedinicaID,Sifra,Naziv,TipRadneJedinice,SifRadneJedinice,TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP,TipDokMatIzlaz,TipDokGPUlaz,Aktivan FROM ProizvodnjaJedinica"+(activeOnly?" WHERE Aktivan=1":"")+" ORDER BY Naziv";
        var list=new List<talriNix.Models.ProductionUnit>();using var cmd=new SqlCommand(sql,cn);using var r=await cmd.ExecuteReaderAsync();
        while(await r.ReadAsync())list.Add(new talriNix.Models.ProductionUnit{JedinicaId=r.GetInt32(0),Sifra=r.GetString(1),Naziv=r.GetString(2),TipRadneJedinice=r.GetString(3),SifRadneJedinice=r.GetInt32(4),TipMagMaterijal=r.GetString(5),MagIdMaterijal=r.GetInt32(6),TipObjGp=r.GetString(7),SifObjGp=r.GetInt32(8),TipDokMatIzlaz=r.GetByte(9),TipDokGpUlaz=r.GetByte(10),Aktivan=r.GetBoolean(11)});
        return list;
    }
    private static void AddUnit(SqlCommand c,talriNix.Models.ProductionUnit u){
        c.Parameters.AddWithValue("@s",u.Sifra??"");c.Parameters.AddWithValue("@n",u.Naziv);c.Parameters.AddWithValue("@tr",(u.TipRadneJedinice+"P")[..1]);c.Parameters.AddWithValue("@sr",u.SifRadneJedinice);c.Parameters.AddWithValue("@tm",(u.TipMagMaterijal+"S")[..1]);c.Parameters.AddWithValue("@mm",u.MagIdMaterijal);c.Parameters.AddWithValue("@tg",(u.TipObjGp+"G")[..1]);c.Parameters.AddWithValue("@mg",u.SifObjGp);c.Parameters.AddWithValue("@tdm",u.TipDokMatIzlaz);c.Parameters.AddWithValue("@tdg",u.TipDokGpUlaz);}
    public async Task<List<talriNix.Models.ProductionOrder>> GetOrdersAsync(){
        await EnsureSchemaAsync();await using var cn=CreateConnection();await cn.OpenAsync();
        // The inner join drops orders whose unit row is missing. Orders come newest number first,
        // and the three nullable document numbers map to null.
        var list=new List<talriNix.Models.ProductionOrder>();using(var cmd=new SqlCommand("SELECT N.NalogID,N.BrNalog,N.JedinicaID,J.Naziv,N.Datum,N.Status,ISNULL(N.Napomena,''),N.Knjizeno,N.BrNalGK,N.BrDokMat,N.BrDokGP,N.PlanskiTrosak,N.StvarniTrosak FROM ProizvodnjaNalog N JOIN ProizvodnjaJedinica J ON J.JedinicaID=N.JedinicaID ORDER BY N.BrNalog DESC",cn)){using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new talriNix.Models.ProductionOrder{NalogId=r.GetInt32(0),BrNalog=r.GetInt32(1),JedinicaId=r.GetInt32(2),JedinicaNaziv=r.GetString(3),Datum=r.GetDateTime(4),Status=r.GetString(5),Napomena=r.GetString(6),Knjizeno=r.GetBoolean(7),BrNalGk=r.IsDBNull(8)?null:r.GetInt32(8),BrDokMat=r.IsDBNull(9)?null:r.GetInt32(9),BrDokGp=r.IsDBNull(10)?null:r.GetInt32(10),PlanskiTrosak=r.GetDecimal(11),StvarniTrosak=r.GetDecimal(12)});}
        // Children are loaded per order only after the reader's using block has closed it. A
        // second command on the same connection cannot run while a reader is still open unless
        // multiple active result sets are enabled.
        foreach(var o in list) await LoadOrderChildrenAsync(cn,o);return list;
    }
}
}
